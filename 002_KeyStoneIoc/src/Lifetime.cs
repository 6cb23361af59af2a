namespace KeyStone.Ioc
{
    /// <summary>
    /// A lifetime enumeration for registered IoC dependencies.
    /// </summary>
    public enum Lifetime
    {
        /// <summary>
        /// Returns a new instance on each request to resolve the dependency.
        /// </summary>
        PerInstance,

        /// <summary>
        /// Returns a singleton instance on each request to resolve the dependency.
        /// </summary>
        Singleton
    }
}
