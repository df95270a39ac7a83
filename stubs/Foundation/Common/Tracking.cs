// Stand-in for the maker's SDK event tracking (Foundation.Common.Tracking, .Declarative, Foundation.Common.Serialization):
// declarative meta events built at run time from their interfaces, and the trackers that turn them into named events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using Foundation.Common.Tracking.Declarative;

namespace Foundation.Common.Tracking.Declarative
{
    /// <summary>Marks an interface that describes a tracked event; T is the interface itself.</summary>
    public interface IMetaEvent<T> where T : IMetaEvent<T>
    {
    }

    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public sealed class EventMetadataAttribute : Attribute
    {
        public EventMetadataAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PropertyMetadataAttribute : Attribute
    {
        public PropertyMetadataAttribute(string name) { Name = name; }

        public string Name { get; }
    }
}

namespace Foundation.Common.Serialization
{
    /// <summary>Creates instances of data-contract interfaces: each property keeps the value set last.</summary>
    public static class DataContract
    {
        private static readonly ConcurrentDictionary<Type, Type> Types = new ConcurrentDictionary<Type, Type>();
        private static readonly Lazy<ModuleBuilder> Module = new Lazy<ModuleBuilder>(() =>
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Foundation.DataContracts"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("Foundation.DataContracts"));

        public static T Create<T>() where T : class
        {
            if (!typeof(T).IsInterface) return Activator.CreateInstance<T>();
            return (T) Activator.CreateInstance(Types.GetOrAdd(typeof(T), Build));
        }

        private static Type Build(Type contract)
        {
            var baseType = typeof(DataContractObject<>).MakeGenericType(contract);
            TypeBuilder type;
            lock (Module) type = Module.Value.DefineType("DataContract." + contract.FullName + "." + Guid.NewGuid().ToString("N"), TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Class, baseType);
            type.AddInterfaceImplementation(contract);
            var get = baseType.GetMethod("GetValue", BindingFlags.Instance | BindingFlags.NonPublic);
            var set = baseType.GetMethod("SetValue", BindingFlags.Instance | BindingFlags.NonPublic);
            const MethodAttributes attributes = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName;
            foreach (var property in new[] { contract }.Concat(contract.GetInterfaces()).SelectMany(i => i.GetProperties()))
            {
                var builder = type.DefineProperty(property.Name, PropertyAttributes.None, property.PropertyType, null);
                if (property.GetMethod != null)
                {
                    var getter = type.DefineMethod("get_" + property.Name, attributes, property.PropertyType, Type.EmptyTypes);
                    var il = getter.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldstr, property.Name);
                    il.Emit(OpCodes.Call, get.MakeGenericMethod(property.PropertyType));
                    il.Emit(OpCodes.Ret);
                    type.DefineMethodOverride(getter, property.GetMethod);
                    builder.SetGetMethod(getter);
                }
                if (property.SetMethod != null)
                {
                    var setter = type.DefineMethod("set_" + property.Name, attributes, null, new[] { property.PropertyType });
                    var il = setter.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldstr, property.Name);
                    il.Emit(OpCodes.Ldarg_1);
                    if (property.PropertyType.IsValueType) il.Emit(OpCodes.Box, property.PropertyType);
                    il.Emit(OpCodes.Call, set);
                    il.Emit(OpCodes.Ret);
                    type.DefineMethodOverride(setter, property.SetMethod);
                    builder.SetSetMethod(setter);
                }
            }
            return type.CreateType();
        }
    }

    /// <summary>Base of the classes DataContract builds: values by property name, clone and serialization.</summary>
    public abstract class DataContractObject<T> : ICloneable<T>, ISerializable where T : class
    {
        private Dictionary<string, object> _values = new Dictionary<string, object>();

        protected TValue GetValue<TValue>(string name)
        {
            lock (_values) return _values.TryGetValue(name, out var value) ? (TValue) value : default(TValue);
        }

        protected void SetValue(string name, object value)
        {
            lock (_values) _values[name] = value;
        }

        public virtual T Clone()
        {
            var copy = (DataContractObject<T>) MemberwiseClone();
            lock (_values) copy._values = new Dictionary<string, object>(_values);
            return (T) (object) copy;
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            lock (_values)
            {
                foreach (var pair in _values) info.AddValue(pair.Key, pair.Value);
            }
        }
    }
}

namespace Foundation.Common.Tracking
{
    public interface IEventTracker
    {
        void Track(string eventName, IDictionary<string, object> properties);

        /// <summary>Sets a property sent with every later event.</summary>
        void Property(string name, string value);
    }

    public interface IMetaEventTracker
    {
        void Track<T>(T metaEvent) where T : IMetaEvent<T>;
    }

    public static class TrackingExtensions
    {
        public static void Track(this IEventTracker tracker, string eventName)
            => tracker.Track(eventName, new Dictionary<string, object>());
    }

    /// <summary>An event as it is tracked: name and properties.</summary>
    [DataContract]
    public sealed class TrackMetadata
    {
        [DataMember]
        public string EventName { get; set; }

        [DataMember]
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();

        /// <summary>Reads the name from [EventMetadata] and each property under its [PropertyMetadata] name.</summary>
        public static TrackMetadata Create<T>(T metaEvent) where T : IMetaEvent<T>
        {
            var contract = typeof(T);
            var metadata = new TrackMetadata
            {
                EventName = contract.GetCustomAttribute<EventMetadataAttribute>()?.Name ?? contract.Name,
            };
            foreach (var property in contract.GetProperties().Where(p => p.GetMethod != null))
            {
                var name = property.GetCustomAttribute<PropertyMetadataAttribute>()?.Name ?? property.Name;
                metadata.Properties[name] = property.GetValue(metaEvent);
            }
            return metadata;
        }
    }

    public sealed class MetaEventTracker : IMetaEventTracker
    {
        private readonly IEventTracker _tracker;

        public MetaEventTracker(IEventTracker tracker)
        {
            _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
        }

        public void Track<T>(T metaEvent) where T : IMetaEvent<T>
        {
            if (metaEvent == null) throw new ArgumentNullException(nameof(metaEvent));
            var metadata = TrackMetadata.Create(metaEvent);
            _tracker.Track(metadata.EventName, metadata.Properties);
        }
    }

    /// <summary>Properties added to every tracked event.</summary>
    public sealed class GlobalPropertiesEventBuilder
    {
        private readonly ConcurrentDictionary<string, object> _properties = new ConcurrentDictionary<string, object>();

        public void AddGlobalProperties(IDictionary<string, object> properties)
        {
            if (properties == null) return;
            foreach (var pair in properties) _properties[pair.Key] = pair.Value;
        }

        public IDictionary<string, object> Build(IDictionary<string, object> properties)
        {
            var result = new Dictionary<string, object>(_properties);
            if (properties != null)
            {
                foreach (var pair in properties) result[pair.Key] = pair.Value;
            }
            return result;
        }
    }

    /// <summary>Resolves the real tracker on first use.</summary>
    public sealed class LazyEventTrackerDecorator : IEventTracker
    {
        private readonly Lazy<IEventTracker> _tracker;

        public LazyEventTrackerDecorator(Func<IEventTracker> factory)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            _tracker = new Lazy<IEventTracker>(factory);
        }

        public void Track(string eventName, IDictionary<string, object> properties) => _tracker.Value.Track(eventName, properties);

        public void Property(string name, string value) => _tracker.Value.Property(name, value);
    }
}
