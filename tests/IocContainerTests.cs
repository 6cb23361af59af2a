/*
 * Tests the container: interface and concrete mappings through generic and Type overloads,
 * per-instance and singleton lifetimes, constructor and [Dependency] property injection, and
 * constructor arguments fixed at registration. It also covers registered instances,
 * self-resolution, attribute scanning, auto-registration of unregistered types and disposal. A
 * last test checks that a second registration for the same service keeps the first.
 */
using System;
using KeyStone.Ioc;
using KeyStone.Ioc.Attributes;
using KeyStone.Ioc.Exceptions;
using Xunit;

namespace Tests
{
    public interface IGreeting
    {
        string Hello();
    }

    public class Greeting : IGreeting
    {
        public string Hello() { return "hello"; }
    }

    public class Shop
    {
        public Shop(IGreeting greeting) { Greeting = greeting; }

        /// <summary>
        /// Both constructors can be satisfied once IGreeting and Greeting are registered. The test
        /// checks only Greeting, which either constructor sets.
        /// </summary>
        public Shop(IGreeting greeting, Greeting other) : this(greeting) { }

        public IGreeting Greeting { get; private set; }

        [Dependency]
        public Greeting Injected { get; set; }

        /// <summary>
        /// This property has no [Dependency], so it is expected to stay null after resolution.
        /// </summary>
        public Greeting NotInjected { get; set; }
    }

    public class Greeter
    {
        /// <summary>
        /// Neither string nor int is registered, so these values come from the registration's
        /// arguments. string.Join puts a space between them.
        /// </summary>
        public Greeter(string name, int times) { Text = string.Join(" ", name, times); }

        public string Text { get; private set; }
    }

    public interface IScanned { }

    // Mono lists IComparable before IScanned among this class's interfaces.
    [RegisteredDependency(Lifetime.Singleton)]
    public class ScannedService : IScanned, IComparable
    {
        public int CompareTo(object other) { return 0; }
    }

    public class ServiceAttribute : RegisteredDependencyAttribute { }

    /// <summary>
    /// This type is marked through a subclass of the scanned attribute with no lifetime given.
    /// Scanning is expected to find it and build a new instance on each resolve.
    /// </summary>
    [Service]
    public class ScannedPlain { }

    public class Resource : IDisposable
    {
        /// <summary>
        /// Records whether Dispose ran, so tests can see what the container disposed.
        /// </summary>
        public bool Disposed { get; private set; }

        public void Dispose() { Disposed = true; }
    }

    // Each test starts with a new container.
    public class IocContainerTests
    {
        private readonly IIocContainer container = new IocContainer();

        [Fact]
        public void InterfaceResolvesToItsImplementation()
        {
            container.Register<IGreeting, Greeting>();
            container.Register(typeof(IDisposable), typeof(Resource));

            Assert.IsType<Greeting>(container.Resolve<IGreeting>());
            Assert.IsType<Greeting>(container.Resolve(typeof(IGreeting)));
            Assert.IsType<Resource>(container.Resolve(typeof(IDisposable)));
        }

        [Fact]
        public void ConcreteTypeResolvesAsItself()
        {
            container.Register<Greeting>();
            container.Register(typeof(Resource));

            Assert.IsType<Greeting>(container.Resolve<Greeting>());
            Assert.IsType<Resource>(container.Resolve(typeof(Resource)));
        }

        [Fact]
        public void PerInstanceBuildsAnewAndSingletonIsShared()
        {
            container.Register<Resource>(Lifetime.PerInstance);
            container.Register<Greeting>(Lifetime.Singleton);

            var first = container.Resolve<Resource>();
            Assert.NotSame(first, container.Resolve<Resource>());
            // Building a new per-instance object leaves the one handed out earlier undisposed.
            Assert.False(first.Disposed);
            Assert.Same(container.Resolve<Greeting>(), container.Resolve<Greeting>());
        }

        [Fact]
        public void ConstructorAndDependencyPropertiesAreInjected()
        {
            container.Register<IGreeting, Greeting>(Lifetime.Singleton);
            container.Register<Greeting>();
            container.Register<Shop>();

            var shop = container.Resolve<Shop>();

            // IGreeting is a singleton, so the instance passed to Shop's constructor is the same
            // one later resolves return.
            Assert.Same(container.Resolve<IGreeting>(), shop.Greeting);
            // The [Dependency] property is filled through the Greeting registration.
            Assert.NotNull(shop.Injected);
            Assert.Null(shop.NotInjected);
        }

        [Fact]
        public void ConstructorArgumentsGivenAtRegistrationAreUsed()
        {
            container.Register<Greeter>(Lifetime.PerInstance, "Ada", 2);

            Assert.Equal("Ada 2", container.Resolve<Greeter>().Text);
        }

        [Fact]
        public void RegisteredInstanceAndTheContainerItselfResolve()
        {
            var resource = new Resource();
            container.RegisterInstance(resource);

            Assert.Same(resource, container.Resolve<Resource>());
            // The container answers for IIocContainer without an explicit registration and returns
            // itself.
            Assert.Same(container, container.Resolve<IIocContainer>());
        }

        [Fact]
        public void MarkedTypesAreRegisteredWithTheirAttributesLifetime()
        {
            container.RegisterTypesOf<RegisteredDependencyAttribute>();

            // This resolves through IScanned even though another interface is listed first. It
            // returns the same object each time because the attribute gives Singleton.
            Assert.IsType<ScannedService>(container.Resolve<IScanned>());
            Assert.Same(container.Resolve<IScanned>(), container.Resolve<IScanned>());
            Assert.NotSame(container.Resolve<ScannedPlain>(), container.Resolve<ScannedPlain>());
        }

        [Fact]
        public void UnregisteredTypesResolveOnlyWhenAutoRegistrationIsOn()
        {
            Assert.Throws<TypeResolutionException>(() => container.Resolve<Greeting>());

            container.RegisterUnResolvedTypes = true;
            Assert.IsType<Greeting>(container.Resolve<Greeting>());
            // Auto-registration does not help IScanned, an interface this container maps to
            // nothing, so resolving it still throws.
            Assert.Throws<TypeResolutionException>(() => container.Resolve<IScanned>());

            // Resource's interface is registered to another implementation.
            container.Register<IDisposable, System.ComponentModel.Container>(Lifetime.Singleton);
            var other = container.Resolve<IDisposable>();
            Assert.IsType<Resource>(container.Resolve<Resource>());
            // Auto-registering Resource on resolve leaves the earlier IDisposable singleton in
            // place, so the same object comes back.
            Assert.Same(other, container.Resolve<IDisposable>());
        }

        [Fact]
        public void DisposeDisposesInstancesAndClearsRegistrations()
        {
            var resource = new Resource();
            container.RegisterInstance(resource);

            // Another container keeps registrations of its own.
            new IocContainer().Dispose();
            // Disposing another container touched neither this container's registrations nor its
            // instance, so registrations belong to each container.
            Assert.Same(resource, container.Resolve<Resource>());
            Assert.False(resource.Disposed);

            container.Dispose();

            // Disposing the container disposes the registered instance and empties the
            // registrations, so resolving afterwards throws.
            Assert.True(resource.Disposed);
            Assert.Throws<TypeResolutionException>(() => container.Resolve<Resource>());
        }

        [Fact]
        public void FirstRegistrationOfANameWins()
        {
            container.Register<IGreeting, Greeting>();
            // The second mapping for IGreeting is accepted without an exception but ignored; the
            // first one still resolves.
            container.Register(typeof(IGreeting), typeof(ScannedService));

            Assert.IsType<Greeting>(container.Resolve<IGreeting>());
        }
    }
}
