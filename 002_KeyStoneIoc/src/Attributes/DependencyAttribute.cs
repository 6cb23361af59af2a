using System;

namespace KeyStone.Ioc.Attributes
{
    /// <summary>
    /// Annotates a dependency which should be resolved and injected upon resolution of the class instance 
    /// to which this attribute was applied.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class DependencyAttribute : Attribute
    {
    }
}
