// Stand-in for the maker's VPN SDK service registry (Foundation.Vpn.Sdk, Foundation.Vpn.Sdk.IoC): modules register
// singletons, decorators, instances and keyed value providers; constructors are injected.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;

namespace Foundation.Vpn.Sdk
{
    public interface IProductInstance
    {
        string FullImageName { get; }
        string DisplayName { get; }
        string PrimaryCanonicalName { get; }
        ICollection<string> AlternativeCanonicalNames { get; }
        string Brand { get; }
        Version Version { get; }
        int Release { get; }
        string PackageId { get; }
        IValueProvider<string> Channel { get; }
        IValueProvider<string> Tag { get; }
        IValueProvider<string> DeviceHash { get; }
    }

    public interface IServiceModule
    {
        void Register(IServiceRegistrar registrar);
    }

    public static class ServiceModule
    {
        public static IServiceModule Create(Action<IServiceRegistrar> register) => new DelegateModule(register);

        private sealed class DelegateModule : IServiceModule
        {
            private readonly Action<IServiceRegistrar> _register;

            public DelegateModule(Action<IServiceRegistrar> register) { _register = register; }

            public void Register(IServiceRegistrar registrar) => _register(registrar);
        }
    }

    public sealed class ServiceRegistryBuilder
    {
        private readonly ServiceRegistry _registry = new ServiceRegistry();

        public ServiceRegistryBuilder(IProductInstance product)
        {
            _registry.RegisterInstance(product);
        }

        public ServiceRegistryBuilder Initialize()
        {
            _registry.RegisterInstance<IServiceRegistry>(_registry);
            return this;
        }

        /// <summary>The registry's own basic services: the registry itself and the product are already in.</summary>
        public ServiceRegistryBuilder RegisterBasicServices() => this;

        /// <summary>Value providers are registered by key through RegisterValueProvider.</summary>
        public ServiceRegistryBuilder RegisterKnownValueProviders() => this;

        public ServiceRegistryBuilder RegisterRootDataContainer(IDataContainer container)
        {
            _registry.RootContainer = container;
            _registry.RegisterInstance(container);
            return this;
        }

        public ServiceRegistryBuilder RegisterValueProvider<T>(string key, IValueProvider<T> provider)
        {
            _registry.ValueProviders[key] = provider;
            return this;
        }

        public ServiceRegistryBuilder AddToRegistry(IServiceModule module)
        {
            module.Register(_registry);
            return this;
        }

        public IServiceRegistry Build() => _registry;
    }

    public interface IServiceRegistry
    {
        T GetInstance<T>();

        object GetInstance(Type type);

        IEnumerable<T> GetAllInstances<T>();

        Task TryAsyncDispose();
    }

    public interface IServiceRegistrar
    {
        void RegisterSingleton<TService, TImpl>() where TImpl : TService;

        void RegisterSingleton<T>();

        void RegisterSingletonDecorator<TService, TDecorator>() where TDecorator : TService;

        void RegisterInstance<TService>(TService instance);

        void RegisterSingleton<TService>(Func<IServiceRegistry, TService> factory);
    }
}

namespace Foundation.Vpn.Sdk.IoC
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class KeyAttribute : Attribute
    {
        public KeyAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ContainerAttribute : Attribute
    {
        public ContainerAttribute(string path) { Path = path; }

        public string Path { get; }
    }

    internal sealed class ServiceRegistry : IServiceRegistry, IServiceRegistrar
    {
        private sealed class Registration
        {
            public Func<object> Create;
            public object Instance;
            public bool Created;
            public readonly object Sync = new object();

            public object Get()
            {
                lock (Sync)
                {
                    if (!Created)
                    {
                        Instance = Create();
                        Created = true;
                    }
                    return Instance;
                }
            }
        }

        private readonly ConcurrentDictionary<Type, List<Registration>> _registrations = new ConcurrentDictionary<Type, List<Registration>>();
        private readonly ConcurrentDictionary<Type, Registration> _implicit = new ConcurrentDictionary<Type, Registration>();
        private readonly List<object> _created = new List<object>();

        internal readonly ConcurrentDictionary<string, object> ValueProviders = new ConcurrentDictionary<string, object>();
        internal IDataContainer RootContainer;

        private void Add(Type service, Registration registration)
        {
            var list = _registrations.GetOrAdd(service, _ => new List<Registration>());
            lock (list) list.Add(registration);
        }

        private Registration Last(Type service)
        {
            if (!_registrations.TryGetValue(service, out var list)) return null;
            lock (list) return list.Count > 0 ? list[list.Count - 1] : null;
        }

        public void RegisterSingleton<TService, TImpl>() where TImpl : TService
            => Add(typeof(TService), new Registration { Create = () => Construct(typeof(TImpl)) });

        public void RegisterSingleton<T>()
            => Add(typeof(T), new Registration { Create = () => Construct(typeof(T)) });

        public void RegisterSingletonDecorator<TService, TDecorator>() where TDecorator : TService
        {
            var inner = Last(typeof(TService)) ?? throw new InvalidOperationException("Nothing to decorate for " + typeof(TService));
            var registration = new Registration { Create = () => Construct(typeof(TDecorator), (typeof(TService), inner.Get())) };
            Add(typeof(TService), registration);
        }

        public void RegisterInstance<TService>(TService instance)
            => Add(typeof(TService), new Registration { Instance = instance, Created = true });

        public void RegisterSingleton<TService>(Func<IServiceRegistry, TService> factory)
            => Add(typeof(TService), new Registration { Create = () => factory(this) });

        public T GetInstance<T>() => (T) GetInstance(typeof(T));

        public object GetInstance(Type type)
        {
            var registration = Last(type);
            if (registration != null) return registration.Get();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                var element = type.GetGenericArguments()[0];
                var items = GetAll(element).ToArray();
                var array = Array.CreateInstance(element, items.Length);
                for (var i = 0; i < items.Length; i++) array.SetValue(items[i], i);
                return array;
            }
            if (type.IsAbstract || type.IsInterface || type.IsPrimitive || type == typeof(string))
                throw new InvalidOperationException("No service registered for " + type);
            return _implicit.GetOrAdd(type, t => new Registration { Create = () => Construct(t) }).Get();
        }

        private IEnumerable<object> GetAll(Type type)
        {
            if (!_registrations.TryGetValue(type, out var list)) return Enumerable.Empty<object>();
            Registration[] copy;
            lock (list) copy = list.ToArray();
            return copy.Select(r => r.Get());
        }

        public IEnumerable<T> GetAllInstances<T>() => GetAll(typeof(T)).Cast<T>().ToArray();

        private object Construct(Type type, (Type Service, object Instance)? decorated = null)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                ?? throw new InvalidOperationException("No public constructor on " + type);
            var arguments = constructor.GetParameters().Select(p => Resolve(p, decorated)).ToArray();
            object instance;
            try
            {
                instance = constructor.Invoke(arguments);
            }
            catch (TargetInvocationException e)
            {
                throw new InvalidOperationException("Failed to create " + type + ": " + e.InnerException?.Message, e.InnerException);
            }
            lock (_created) _created.Add(instance);
            return instance;
        }

        private object Resolve(ParameterInfo parameter, (Type Service, object Instance)? decorated)
        {
            if (decorated.HasValue && parameter.ParameterType == decorated.Value.Service) return decorated.Value.Instance;
            var key = parameter.GetCustomAttribute<KeyAttribute>();
            if (key != null)
            {
                if (ValueProviders.TryGetValue(key.Name, out var provider)) return provider;
                throw new InvalidOperationException("No value provider registered under key " + key.Name);
            }
            var container = parameter.GetCustomAttribute<ContainerAttribute>();
            if (container != null)
            {
                var root = RootContainer ?? throw new InvalidOperationException("No root data container registered");
                return container.Path == "/" ? root : root.Open(container.Path);
            }
            try
            {
                return GetInstance(parameter.ParameterType);
            }
            catch (InvalidOperationException) when (parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }
        }

        /// <summary>Disposes every created service, newest first; failures are ignored.</summary>
        public async Task TryAsyncDispose()
        {
            object[] created;
            lock (_created)
            {
                created = _created.AsEnumerable().Reverse().ToArray();
                _created.Clear();
            }
            foreach (var instance in created)
            {
                try
                {
                    if (instance is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                    else (instance as IDisposable)?.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
