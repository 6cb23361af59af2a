using System;


namespace KeyStone.Ioc.Attributes
{
    /// <summary>
    /// Annotates a class type to be automatically registered with KeyStone IoC during container setup.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class RegisteredDependencyAttribute : Attribute
    {
        /// <summary>
        /// Lifetime of the dependency instance.
        /// </summary>
        public Lifetime Lifetime { get; set; }

        /// <summary>
        /// Constructor. Takes a lifetime enumeration to configure the lifetime of the dependency.
        /// </summary>
        /// <param name="lifeTime">Dependency lifetime configuration</param>
        public RegisteredDependencyAttribute(Lifetime lifeTime)
        {
            // Stores the lifetime exactly as passed; the attribute keeps any value the container
            // later reads when the marked class is registered by RegisterTypesOf.
            Lifetime = lifeTime;
        }

        /// <summary>
        /// Constructor. Configures dependency lifetime as per instance.
        /// </summary>
        public RegisteredDependencyAttribute()
        {
            // With no argument a marked class gets a new instance on every resolve, the same
            // default the Register overloads use.
            Lifetime = Lifetime.PerInstance;
        }
    }
}
