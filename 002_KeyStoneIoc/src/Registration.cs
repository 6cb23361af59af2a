using System;


namespace KeyStone.Ioc
{
    /// <summary>
    /// One container entry. Interface, Implementation, Instance and ConstructorArguments are
    /// independent settable properties, so nothing here forces them to agree with LifeTime.
    /// </summary>
    public class Registration
    {
        /// <summary>
        /// The interface type of the registration.
        /// </summary>
        public Type Interface { get; set; }

        /// <summary>
        /// The concrete implementation type of the registration.
        /// </summary>
        public Type Implementation { get; set; }

        /// <summary>
        /// An instance of the registered type.
        /// </summary>
        public object Instance { get; set; }

        /// <summary>
        /// Any constructor arguments to be passed to the registered type during initial construction.
        /// </summary>
        public object[] ConstructorArguments { get; set; }

        /// <summary>
        /// Container lifetime of the registered type.
        /// </summary>
        public Lifetime LifeTime { get; set; }
    }
}
