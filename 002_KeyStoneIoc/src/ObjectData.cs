using System.Collections.Generic;


namespace KeyStone.Ioc
{
    /// <summary>
    /// Per-object construction data: constructor arguments plus property name to value pairs for
    /// injection at resolve time.
    /// </summary>
    internal class ObjectData
    {
        /// <summary>
        /// Arguments to be passed to the object constructor.
        /// </summary>
        public object[] ConstructorArgs { get; set; }

        /// <summary>
        /// Key-value pairs of the object properties to be injected by the DI container upon resolution.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; }
    }
}
