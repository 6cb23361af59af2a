using System;
using KeyStone.Ioc.Attributes;


namespace KeyStone.Ioc
{
    /// <summary>
    /// Every Register overload takes Lifetime.PerInstance when no lifetime is given, and
    /// constructorArgs is a params array, so omitting it passes an empty array rather than null.
    /// Because constructorArgs follows the optional life argument, positional callers must state a
    /// lifetime before they can pass any constructor argument. RegisterTypesOf accepts
    /// RegisteredDependencyAttribute or a subclass, so the attribute type chooses which marked
    /// classes are picked up. RegisterInstance takes no lifetime because an existing instance is
    /// always handed back as a singleton. Dispose is declared again here even though IDisposable
    /// already supplies it, and its contract says the container also disposes registered
    /// IDisposable instances, so instances given to RegisterInstance may be disposed along with the
    /// container.
    /// </summary>
    public interface IIocContainer : IDisposable
    {
        /// <summary>
        /// Disposes the IoC container and any registered IDisposable instances.
        /// </summary>
        void Dispose();

        /// <summary>
        /// Registers an interface type to be resolved as the specified implementation type.
        /// </summary>
        /// <param name="TInterface">Interface type</param>
        /// <param name="TType">Implementation type</param>
        /// <param name="life">Lifetime or scope of the registered implementation</param>
        /// <param name="constructorArgs">Constructor arguments to pass to the implementation on instantiation</param>
        void Register(Type TInterface, Type TType, Lifetime life = Lifetime.PerInstance, params object[] constructorArgs);

        /// <summary>
        /// Registers a type to be resolved as the specified this type.
        /// </summary>
        /// <param name="TType">The type to resolve as</param>
        /// <param name="life">Lifetime or scope of the registered type</param>
        /// <param name="constructorArgs">Constructor arguments to pass to the type on instantiation</param>
        void Register(Type TType, Lifetime life = Lifetime.PerInstance, params object[] constructorArgs);

        /// <summary>
        /// Registers an interface type to be resolved as the specified implementation type.
        /// </summary>
        /// <typeparam name="TInterface">Interface type</typeparam>
        /// <typeparam name="TType">Implementation type</typeparam>
        /// <param name="life">Lifetime or scope of the registered implementation</param>
        /// <param name="constructorArgs">Constructor arguments to pass to the implementation on instantiation</param>
        void Register<TInterface, TType>(Lifetime life = Lifetime.PerInstance, params object[] constructorArgs);

        /// <summary>
        /// Registers a type to be resolved as the specified this type.
        /// </summary>
        /// <typeparam name="TType">The type to resolve as</typeparam>
        /// <param name="life">Lifetime or scope of the registered type</param>
        /// <param name="constructorArgs">Constructor arguments to pass to the type on instantiation</param>
        void Register<TType>(Lifetime life = Lifetime.PerInstance, params object[] constructorArgs);

        /// <summary>
        /// Registers a type instance to be treated as a singleton instance when resolved.
        /// </summary>
        void RegisterInstance<TType>(TType instance);

        /// <summary>
        /// Registers all types of a specific attribute type automatically
        /// based on that attribute class configuration.
        /// </summary>
        /// <typeparam name="TAttribute">Annotated attribute class</typeparam>
        void RegisterTypesOf<TAttribute>() where TAttribute : RegisteredDependencyAttribute;

        /// <summary>
        /// Enable or disable IoC auto registering of unresolved types.
        /// When enabled type will be automatically self registered. 
        /// For explicit control over type lifetime unresolved types should not be auto registered.
        /// </summary>
        bool RegisterUnResolvedTypes { get; set; }

        /// <summary>
        /// Resolves a type to an object instance. All property dependencies will be also resolved and injected.
        /// </summary>
        /// <param name="type">Requested resolution type</param>
        /// <returns>Resolved object instance</returns>
        object Resolve(Type type);

        /// <summary>
        /// Resolves a type to an object instance. All property dependencies will be also resolved and injected.
        /// </summary>
        /// <typeparam name="TType">Requested resolution type</typeparam>
        /// <returns>Resolved object instance</returns>
        TType Resolve<TType>();
    }
}
