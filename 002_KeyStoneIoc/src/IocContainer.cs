using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KeyStone.Ioc.Attributes;
using KeyStone.Ioc.Collections.Concurrent;
using KeyStone.Ioc.Exceptions;

namespace KeyStone.Ioc
{
    /// <summary>
    /// A lightweight Inversion of Control (IoC) container.
    /// </summary>
    public class IocContainer : IIocContainer, IDisposable {
        private bool disposed = false;

        /// <summary>
        /// The internal Collection that holds all type mapping registrations.
        /// </summary>
        private ObservableConcurrentDictionary<string, Registration> internalContainer;

        /// <summary>
        /// Create a new IoC Container.
        /// </summary>
        public IocContainer()
        {
            internalContainer = new ObservableConcurrentDictionary<string, Registration>();

            // Lets components take the container itself as a dependency. The key is
            // "IIocContainer", the generic argument's name, not the runtime type's name.
            RegisterInstance<IIocContainer>(this);
        }

        /// <summary>
        /// If true, the Container will auto register and resolve unknown types.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [register un resolved types]; otherwise, <c>false</c>.
        /// </value>
        public bool RegisterUnResolvedTypes { get; set; }

        /// <summary>
        /// Finds all types that use the specified decorator. All assemblies loaded in the
        /// current application domain are inspected.
        /// </summary>
        /// <typeparam name="TAttributedType">The decorator to identify types by.</typeparam>
        /// <returns>An IEnumerable decorated types.</returns>
        private List<Type> FindTypesOf<TAttributedType>() {
            // Only assemblies already loaded when this runs are scanned. Assembly.GetTypes throws
            // ReflectionTypeLoadException if any type in an assembly cannot be loaded.
            return (
                from assembly in AppDomain.CurrentDomain.GetAssemblies()
                from type in assembly.GetTypes() 
                where Attribute.IsDefined(type, typeof(TAttributedType))
                select type  ).ToList();
        }

        /// <summary>
        /// Registers the types found in the loaded assemblies that are decorated with the specified attributed.
        /// </summary>
        /// <remarks>Each type is registered with the lifetime given by its attribute.</remarks>
        /// <typeparam name="TAttribute">The registeraction attribute.</typeparam>
        public void RegisterTypesOf<TAttribute>() where TAttribute : RegisteredDependencyAttribute {
            FindTypesOf<TAttribute>().ForEach(t => {
                Type[] interfaces = t.GetInterfaces();
                if (interfaces.Length > 0) {
                    CreateRegistrationForUnknownType(t, interfaces);
                } else {
                    CreateRegistrationForUnknownType(t, null);
                }
            });
        }

        private void CreateRegistrationForUnknownType(Type t, Type[] interfaces)
        {
            Lifetime life = Lifetime.PerInstance;

            // Only attributes declared on t itself are read. A type matched through an inherited
            // attribute keeps PerInstance.
            object[] attributes = t.GetCustomAttributes(typeof(RegisteredDependencyAttribute), false);
            if (attributes.Length > 0) {
                var attribute = attributes[0] as RegisteredDependencyAttribute;
                if (attribute != null)
                    life = attribute.Lifetime;
            }

            if (interfaces != null && interfaces.Length > 0)
            {
                // Each interface becomes a key. The type is not registered under its own name.
                foreach (Type interfaceForType in interfaces)
                    Register(interfaceForType, t, life);
            }
            else
            {
                Register(t, life);
            }
        }

        /// <summary>
        /// Registers the instance of the specified type with the IoC Container.
        /// </summary>
        /// <remarks>This registers the instance with the life of the registration set to Singleton.</remarks>
        /// <typeparam name="TType">The type to register with the instance.</typeparam>
        /// <param name="instance">The instance.</param>
        public void RegisterInstance<TType>(TType instance) {
            // The instance is stored as a singleton, so it is never rebuilt by the container.
            var registration = new Registration {
                Implementation = typeof(TType),
                Interface = null,
                Instance = instance,
                ConstructorArguments = null,
                LifeTime = Lifetime.Singleton
            };

            // Registrations are keyed by the simple type name without namespace. The first
            // registration for a name wins, and later ones are silently ignored.
            if (!internalContainer.ContainsKey(registration.Implementation.Name)) {
                internalContainer.Add(registration.Implementation.Name, registration);
            }
        }

        /// <summary>
        /// Registers the specified type with the IoC Container.
        /// </summary>
        /// <param name="TInterface">The type (normally an interface) to identify the registration by.</param>
        /// <param name="TType">The implementatino type of the interface.</param>
        /// <param name="life">The life of the object being mapped by the registration.</param>
        /// <param name="constructorArgs">Constructor arguments that will be passed during activation (optional).</param>
        /// <remarks>You can specifiy either an interface or actual type to register</remarks>
        /// <example>
        ///     <code>
        ///         container.Register(typeof(ILogger), typeof(Logger));
        ///     </code>
        ///     <code>
        ///         container.Register(typeof(Logger));
        ///     </code>
        /// </example>
        public void Register(Type TInterface, Type TType, Lifetime life = Lifetime.PerInstance, params object[] constructorArgs) {
            var registration = new Registration
                                   {
                                       Implementation = TType,
                                       Interface = TInterface,
                                       ConstructorArguments = constructorArgs, LifeTime = life
                                   };

            // Keyed by the interface name, so Resolve(typeof(ILogger)) finds this registration. A
            // second implementation for the same interface is ignored.
            if (!internalContainer.ContainsKey(TInterface.Name)) {
                internalContainer.Add(TInterface.Name, registration);
            }
        }

        public void Register(Type TType, Lifetime life = Lifetime.PerInstance, params object[] constructorArgs) {
            var registration = new Registration {
                Implementation = TType,
                Interface = null,
                ConstructorArguments = constructorArgs,
                LifeTime = life
            };

            if (!internalContainer.ContainsKey(TType.Name)) {
                internalContainer.Add(TType.Name, registration);
            }
        }

        public void Register<TType>(Lifetime life = Lifetime.PerInstance, params object[] constructorArgs) {
            var registration = new Registration {
                Implementation = typeof(TType),
                Interface = null,
                ConstructorArguments = constructorArgs,
                LifeTime = life
            };

            if (!internalContainer.ContainsKey(typeof(TType).Name)) {
                internalContainer.Add(typeof(TType).Name, registration);
            }
        }

        public void Register<TInterface, TType>(Lifetime life = Lifetime.PerInstance, params object[] constructorArgs) {
            var registration = new Registration {
                Implementation = typeof(TType),
                Interface = typeof(TInterface),
                ConstructorArguments = constructorArgs,
                LifeTime = life
            };

            if (!internalContainer.ContainsKey(typeof(TInterface).Name)) {
                internalContainer.Add(typeof(TInterface).Name, registration);
            }
        }

        /// <summary>
        /// Resolves the type arguments (constructor args and public properties).
        /// </summary>
        /// <param name="registration">The registration.</param>
        /// <returns>
        ///   An ObjectData containing the constructor arguments and any public properties for the type.
        /// </returns>
        private ObjectData ResolveTypeArgs(Registration registration) {
            return new ObjectData {
                ConstructorArgs = ResolveConstructorArguments(registration),
                Properties = ResolveProperties(registration)
            };
        }

        /// <summary>
        /// Internals the resolve and generates the resolved instance.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>An object resolved from the mapping on the specified type.</returns>
        private object InternalResolve(Type type) {
            // Lookup uses only the simple name, so same-named types from different namespaces
            // share one registration.
            string typeName = type.Name;
            object outputObject = null;
            Registration registration = null;
            ObjectData constructorData = null;

            if (internalContainer.ContainsKey(typeName)) {

                GetKnownRegistration(typeName, ref registration, ref constructorData);

                // GetKnownRegistration guarantees Instance is set by this point.
                outputObject = registration.Instance;                
            } else if (RegisterUnResolvedTypes) {
                RegisterAndResolveUnknownType(type, out outputObject, out registration, out constructorData);
            } else {
                // Unknown types fail here unless RegisterUnResolvedTypes is on.
                throw new TypeResolutionException(
                    string.Format("Unable to resolve '{0}'", type.Name),
                    null);
            }

            return outputObject;
        }

        private void RegisterAndResolveUnknownType(Type type, out object outputObject, out Registration registration, out ObjectData constructorData)
        {
            // Registers the concrete type under its own name, even when one of its interfaces is
            // registered to another implementation. RegisterUnknown returns an empty string when
            // the type is an interface, which leads to the throw below.
            string typeName = RegisterUnknown(null, type);

            if (string.IsNullOrEmpty(typeName))
            {
                throw new TypeResolutionException(
                    string.Format("Unable to resolve type with interface '{0}'", type.Name),
                    null);
            }

            // Resolve Instance
            registration = internalContainer[typeName];
            // Interfaces cannot be activated.
            if (!type.IsInterface) {
                constructorData = ResolveTypeArgs(registration);
                SetResolvedInstanceForLifeTime(ref registration, constructorData.ConstructorArgs, constructorData.Properties);
                outputObject = registration.Instance;
            } else {
                throw new TypeResolutionException(
                    string.Format("Unable to resolve type with interface '{0}'", type.Name),
                    null);
            }
        }

        private void GetKnownRegistration(string name, ref Registration registration, ref ObjectData constructorData)
        {
            registration = internalContainer[name];
            constructorData = ResolveTypeArgs(registration);

            // PerInstance builds a new instance on every resolve. The previous one belongs to its
            // caller and is not disposed.
            if (registration.LifeTime == Lifetime.PerInstance)
            {
                registration.Instance = null;
                SetResolvedInstanceForLifeTime(ref registration, constructorData.ConstructorArgs, constructorData.Properties);
            }
            else
            {
                // Singleton builds the instance once and returns the cached one
                // afterwards. Dependencies above are still resolved on each call.
                if (registration.Instance == null)
                {
                    SetResolvedInstanceForLifeTime(ref registration, constructorData.ConstructorArgs, constructorData.Properties);
                }
            }
        }

        private string RegisterUnknown(Type TInterface, Type TType) {
            if (TInterface == null) {
                // An interface cannot serve as its own implementation. The empty return tells the
                // caller to throw.
                if (!TType.IsInterface) {
                    Register(TType, Lifetime.PerInstance);
                    return TType.Name;
                }
            } else {
                Register(TInterface, TType, Lifetime.PerInstance);
                return TInterface.Name;
            }

            return string.Empty;
        }

        private void SetResolvedInstanceForLifeTime(ref Registration registration, object[] constructorArgs, Dictionary<string, object> properties)
        {
            // Activator picks the public constructor whose parameters match the argument types,
            // and throws MissingMethodException if none matches.
            registration.Instance = Activator.CreateInstance(registration.Implementation,
                        BindingFlags.CreateInstance, null, constructorArgs, System.Globalization.CultureInfo.CurrentCulture);

            // Properties are injected after construction, so they are not yet available inside the
            // constructor.
            if (properties.Count > 0)
            {
                registration.Instance = SetPropertyValues(registration.Instance, properties);
            }
        }

        /// <summary>
        /// Resolves the constructor arguments.
        /// </summary>
        /// <param name="registration">The registration.</param>
        /// <returns>An array of constructor arguments to pass during activation (for normal object creation).</returns>
        private object[] ResolveConstructorArguments(Registration registration) {
            // Arguments given at registration are passed as they are; an omitted params array is empty.
            if (registration.ConstructorArguments != null && registration.ConstructorArguments.Length > 0)
                return registration.ConstructorArguments;

            var constructorArgs = new object[0];

            var constructors = ConstructorsForType(registration.Implementation);

            // Parameters of the public constructor with the most parameters are resolved. For
            // example, constructors () and (ILogger log) yield one argument, the resolved ILogger,
            // which Activator matches to the second constructor.
            foreach(ConstructorInfo info in constructors.OrderByDescending(c => c.GetParameters().Length).Take(1)) {
                ParameterInfo[] parameterInfos = info.GetParameters();

                foreach (ParameterInfo parameterInfo in parameterInfos) {
                    // The slot is added before resolving. If Resolve returns null, the slot stays
                    // null.
                    Array.Resize(ref constructorArgs, constructorArgs.Length + 1);

                    // Each parameter is resolved through the full container, so its own
                    // constructor arguments and properties are resolved first.
                    object resolvedObj = Resolve(parameterInfo.ParameterType);
                    
                    if (resolvedObj != null)
                        constructorArgs[constructorArgs.Length - 1] = resolvedObj;
                }    
            }

            return constructorArgs;
        }

        /// <summary>
        /// Gets the constructor for the specfied type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>An array of constructors used to construct the type.</returns>
        private ConstructorInfo[] ConstructorsForType(Type type) {
            return type.GetConstructors();
        }

        /// <summary>
        /// Resolves any public properties of a type that have been decorated with the 
        /// [DependencyAttribute].
        /// </summary>
        /// <param name="registration">The registration.</param>
        /// <returns>The resolved property values keyed by property name.</returns>
        private Dictionary<string, object> ResolveProperties(Registration registration) {
            var properties = new Dictionary<string, object>();
            PropertyInfo[] publicProperties = registration.Implementation.GetProperties();

            foreach (PropertyInfo info in publicProperties) {

                // Only public properties marked directly with DependencyAttribute are injected.
                // Attributes inherited from overridden properties are ignored.
                object[] attributes = info.GetCustomAttributes(typeof(DependencyAttribute), false);
                if (attributes.Length > 0) {
                    //  Resolve
                    object resolvedObj = Resolve(info.PropertyType);

                    // A null result leaves the property at its constructed value.
                    if (resolvedObj != null)
                        properties.Add(info.Name, resolvedObj);
                }
            }

            return properties;
        }

        /// <summary>
        /// Sets a property on a type.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <returns>The original instance object with any dependencies resolved and set.</returns>
        private object SetPropertyValues(object instance, Dictionary<string, object> dependencies) {
            PropertyInfo[] publicProperties = instance.GetType().GetProperties();

            foreach (PropertyInfo info in publicProperties) {
                if (dependencies.ContainsKey(info.Name)) {
                    info.SetValue(instance, dependencies[info.Name], BindingFlags.SetProperty, null, null, System.Globalization.CultureInfo.CurrentCulture);
                }
            }

            return instance;
        }

        /// <summary>
        /// Resolves the specified type to a previously registered type.
        /// </summary>
        /// <param name="type">The type to resolve.</param>
        /// <returns>An object that represents the resolved type.</returns>
        public object Resolve(Type type)
        {
            return InternalResolve(type);
        }

        /// <summary>
        /// Resolves the instance of TType
        /// </summary>
        /// <typeparam name="TType">The type to resolve.</typeparam>
        /// <returns>A resolved type.</returns>
        public TType Resolve<TType>()
        {
            // Throws InvalidCastException when the registration under this name holds a type not
            // assignable to TType.
            return (TType)InternalResolve(typeof(TType));
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls a no-op.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                foreach (var kvPair in internalContainer)
                {
                    // The container is stored as its own IIocContainer instance, and disposed is
                    // only set after this loop, so disposing it here would re-enter this method
                    // without end.
                    if (kvPair.Value.Instance != null && !ReferenceEquals(kvPair.Value.Instance, this) && kvPair.Value.Instance is IDisposable)
                    {
                        ((IDisposable)kvPair.Value.Instance).Dispose();
                    }
                }

                // Registrations are removed, so later resolves fail or auto-register afresh.
                internalContainer.Clear();
            }

            disposed = true;
        }
        #endregion
    }
}
