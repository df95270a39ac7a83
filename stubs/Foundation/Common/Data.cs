// Stand-in for the maker's SDK data layer (Foundation.Common.Data): value providers, valuables, data containers
// kept in the registry (or in memory), and the codecs that serialize stored values.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Foundation.Common.Rpc;

namespace Foundation.Common.Data
{
    public interface IValueProvider<T>
    {
        T Value { get; }

        event EventHandler<ValueEventArgs<T>> ValueChanged;

        bool TryObserveValueChanged(ValueEventHandler<T> handler, out IDisposable token);
    }

    public interface IValuable<T> : IValueProvider<T>
    {
        new T Value { get; set; }
    }

    /// <summary>
    /// A value that reads and writes through its store (or keeps it in memory) and raises ValueChanged when a write
    /// changes it, as its comparer sees it.
    /// </summary>
    public class Valuable<T> : IValuable<T>
    {
        private readonly object _sync = new object();
        private readonly Func<T> _read;
        private readonly Action<T> _write;
        private readonly IEqualityComparer<T> _comparer;
        private readonly ConcurrentDictionary<object, KeyedValueMetadata> _metadata = new ConcurrentDictionary<object, KeyedValueMetadata>();
        private T _value;

        public Valuable(T value, IEqualityComparer<T> comparer = null)
        {
            _value = value;
            _comparer = comparer ?? EqualityComparer<T>.Default;
        }

        public Valuable(Func<T> read, Action<T> write, IEqualityComparer<T> comparer = null)
        {
            _read = read;
            _write = write;
            _comparer = comparer ?? EqualityComparer<T>.Default;
        }

        public event EventHandler<ValueEventArgs<T>> ValueChanged;

        public T Value
        {
            get
            {
                lock (_sync)
                {
                    return _read != null ? _read() : _value;
                }
            }
            set
            {
                lock (_sync)
                {
                    var old = _read != null ? _read() : _value;
                    if (_comparer.Equals(old, value))
                    {
                        // A stored value is still written: one equal to the default read back is then kept as set.
                        _write?.Invoke(value);
                        return;
                    }
                    if (_write != null) _write(value); else _value = value;
                }
                OnValueChanged(value);
            }
        }

        protected void OnValueChanged(T value) => ValueChanged?.Invoke(this, new ValueEventArgs<T>(value));

        public bool TryObserveValueChanged(ValueEventHandler<T> handler, out IDisposable token)
        {
            if (handler == null)
            {
                token = Disposable.Empty;
                return false;
            }
            EventHandler<ValueEventArgs<T>> wrapper = (s, e) => handler(s, e);
            ValueChanged += wrapper;
            token = Disposable.Create(() => ValueChanged -= wrapper);
            return true;
        }

        /// <summary>A view of this value whose ValueChanged fires only when the given comparer sees a difference.</summary>
        public Valuable<T> CreateProxy(IEqualityComparer<T> comparer)
        {
            var proxy = new Valuable<T>(() => Value, v => Value = v, comparer);
            var last = Value;
            ValueChanged += (s, e) =>
            {
                var old = last;
                last = e.Value;
                if (!proxy._comparer.Equals(old, e.Value)) proxy.OnValueChanged(e.Value);
            };
            return proxy;
        }

        public void SetMetadata(Guid key, KeyedValueMetadata metadata) => _metadata[key] = metadata;

        public void SetMetadata(string key, KeyedValueMetadata metadata) => _metadata[key] = metadata;

        public bool TryGetMetadata(Guid key, out KeyedValueMetadata metadata) => _metadata.TryGetValue(key, out metadata);

        public bool TryGetMetadata(string key, out KeyedValueMetadata metadata) => _metadata.TryGetValue(key, out metadata);
    }

    public static class Valuable
    {
        public static Valuable<T> Create<T>(T value) => new Valuable<T>(value);
    }

    public static class ValueProvider
    {
        public static IValueProvider<T> Create<T>(T value) => new Valuable<T>(value);

        /// <summary>A provider that computes its value on each read.</summary>
        public static IValueProvider<T> Create<T>(Func<T> read) => new Valuable<T>(read, _ => { });

        public static IValueProvider<T> Create<TSource, T>(Func<T> read) => Create(read);

        /// <summary>The first provider whose value is neither null nor empty.</summary>
        public static IValueProvider<string> Coalesce(params IValueProvider<string>[] providers)
            => Create(() => providers.Select(p => p?.Value).FirstOrDefault(v => !string.IsNullOrEmpty(v)));

        public static IValueProvider<TResult> Project<T, TResult>(this IValueProvider<T> source, Func<T, TResult> projection)
            => Create(() => projection(source.Value));
    }

    public interface ICodec<T>
    {
        string Encode(T value);

        T Decode(string text);
    }

    public static class DataContractCodec
    {
        public static ICodec<T> Create<T>() => new Codec<T>();

        private sealed class Codec<T> : ICodec<T>
        {
            private readonly DataContractSerializer _serializer = new DataContractSerializer(typeof(T));

            public string Encode(T value)
            {
                var text = new StringBuilder();
                using (var writer = XmlWriter.Create(text))
                {
                    _serializer.WriteObject(writer, value);
                }
                return text.ToString();
            }

            public T Decode(string text)
            {
                using (var reader = XmlReader.Create(new StringReader(text)))
                {
                    return (T) _serializer.ReadObject(reader);
                }
            }
        }
    }

    /// <summary>Turns stored values into text and back: registered codecs first, then plain forms, else data contracts.</summary>
    public static class BitCodec
    {
        private static readonly ConcurrentDictionary<Type, object> Codecs = new ConcurrentDictionary<Type, object>();

        public static void RegisterCodec<T>(ICodec<T> codec) => Codecs[typeof(T)] = codec;

        public static string Encode<T>(T value) => Encode(typeof(T), value);

        public static T Decode<T>(string text) => (T) Decode(typeof(T), text);

        public static string Encode(Type type, object value)
        {
            if (value == null) return null;
            if (Codecs.TryGetValue(type, out var codec)) return (string) codec.GetType().GetMethod("Encode").Invoke(codec, new[] { value });
            switch (value)
            {
                case string s: return s;
                case Bool b: return ((bool) b).ToString(CultureInfo.InvariantCulture);
                case DateTimeOffset d: return d.ToString("o", CultureInfo.InvariantCulture);
                case DateTime d: return d.ToString("o", CultureInfo.InvariantCulture);
                case Guid g: return g.ToString();
                case TimeSpan t: return t.ToString("c", CultureInfo.InvariantCulture);
                case Enum e: return e.ToString();
                case IConvertible c: return c.ToString(CultureInfo.InvariantCulture);
            }
            var dataContract = typeof(DataContractCodec).GetMethod("Create").MakeGenericMethod(type).Invoke(null, null);
            return (string) dataContract.GetType().GetMethod("Encode").Invoke(dataContract, new[] { value });
        }

        public static object Decode(Type type, string text)
        {
            if (Codecs.TryGetValue(type, out var codec)) return codec.GetType().GetMethod("Decode").Invoke(codec, new object[] { text });
            if (type == typeof(string)) return text;
            if (type == typeof(Bool)) return (Bool) bool.Parse(text);
            if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(TimeSpan)) return TimeSpan.ParseExact(text, "c", CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (typeof(IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            var dataContract = typeof(DataContractCodec).GetMethod("Create").MakeGenericMethod(type).Invoke(null, null);
            return dataContract.GetType().GetMethod("Decode").Invoke(dataContract, new object[] { text });
        }
    }

    public interface IDataContainer
    {
        IDataContainer Open(string subkey);

        Valuable<T> CreateValuable<T>(string key, T defaultValue, IEqualityComparer<T> comparer = null);

        Valuable<T> CreateSecureValuable<T>(string key, T defaultValue, IEqualityComparer<T> comparer = null);

        Valuable<T> CreateDataContractValuable<T>(string key, T defaultValue);

        Valuable<string> Create(string key, string defaultValue);

        Valuable<T> Create<T>(string key, string encodedDefault);

        T Read<T>(string key, T defaultValue);

        bool TryRead<T>(string key, out T value);

        bool TryWrite(string key, object value);
    }

    /// <summary>Common logic of the containers: values are kept as text under their key.</summary>
    public abstract class DataContainer : IDataContainer
    {
        protected abstract bool TryReadText(string key, out string text);

        protected abstract void WriteText(string key, string text);

        public abstract IDataContainer Open(string subkey);

        public Valuable<T> CreateValuable<T>(string key, T defaultValue, IEqualityComparer<T> comparer = null)
            => new Valuable<T>(() => Read(key, defaultValue), v => TryWrite(key, v), comparer);

        public Valuable<T> CreateSecureValuable<T>(string key, T defaultValue, IEqualityComparer<T> comparer = null)
            => CreateValuable(key, defaultValue, comparer);

        public Valuable<T> CreateDataContractValuable<T>(string key, T defaultValue)
        {
            var codec = DataContractCodec.Create<T>();
            return new Valuable<T>(
                () => TryReadText(key, out var text) && !string.IsNullOrEmpty(text) ? codec.Decode(text) : defaultValue,
                v => WriteText(key, v == null ? null : codec.Encode(v)));
        }

        public Valuable<string> Create(string key, string defaultValue) => CreateValuable(key, defaultValue);

        public Valuable<T> Create<T>(string key, string encodedDefault)
            => CreateValuable(key, string.IsNullOrEmpty(encodedDefault) ? default(T) : BitCodec.Decode<T>(encodedDefault));

        public T Read<T>(string key, T defaultValue) => TryRead(key, out T value) ? value : defaultValue;

        public bool TryRead<T>(string key, out T value)
        {
            value = default(T);
            if (!TryReadText(key, out var text) || text == null) return false;
            try
            {
                value = BitCodec.Decode<T>(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool TryWrite(string key, object value)
        {
            try
            {
                WriteText(key, value == null ? null : BitCodec.Encode(value.GetType(), value));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>Keeps values under a key of HKEY_LOCAL_MACHINE.</summary>
    public class RegistryDataContainer : DataContainer
    {
        // Mono's registry loses values when threads read and write one key at once: one lock for the process.
        private static readonly object Sync = new object();
        private readonly string _path;

        public RegistryDataContainer(string path)
        {
            _path = path;
        }

        public override IDataContainer Open(string subkey) => new RegistryDataContainer(_path + "\\" + subkey);

        protected override bool TryReadText(string key, out string text)
        {
            lock (Sync)
            using (var registryKey = Registry.LocalMachine.OpenSubKey(_path))
            {
                text = registryKey?.GetValue(key) as string;
                return text != null;
            }
        }

        protected override void WriteText(string key, string text)
        {
            lock (Sync)
            using (var registryKey = Registry.LocalMachine.CreateSubKey(_path))
            {
                if (text == null) registryKey.DeleteValue(key, false); else registryKey.SetValue(key, text);
            }
        }
    }

    /// <summary>Keeps values in memory, for runs that must not touch the registry.</summary>
    public class InMemoryDataContainer : DataContainer
    {
        private readonly ConcurrentDictionary<string, string> _values;
        private readonly string _prefix;

        public InMemoryDataContainer() : this(new ConcurrentDictionary<string, string>(), string.Empty) { }

        private InMemoryDataContainer(ConcurrentDictionary<string, string> values, string prefix)
        {
            _values = values;
            _prefix = prefix;
        }

        public override IDataContainer Open(string subkey) => new InMemoryDataContainer(_values, _prefix + subkey + "\\");

        protected override bool TryReadText(string key, out string text) => _values.TryGetValue(_prefix + key, out text);

        protected override void WriteText(string key, string text)
        {
            if (text == null) _values.TryRemove(_prefix + key, out _); else _values[_prefix + key] = text;
        }
    }

    public static class DataContainerExtensions
    {
        /// <summary>The observation written with a type argument (provider.TryObserveValueChanged&lt;T&gt;(...)).</summary>
        public static bool TryObserveValueChanged<T>(this IValueProvider<T> provider, ValueEventHandler<T> handler, out IDisposable token)
            => provider.TryObserveValueChanged(handler, out token);

        public static IValuable<T> CreateValuable<T>(this IDataContainer container, string key) => container.CreateValuable(key, default(T));
    }
}

namespace Foundation.Common.Rpc
{
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract]
    [KnownType(typeof(string[]))]
    public class KeyedValueMetadata
    {
        [DataMember]
        public Guid Key { get; set; }

        [DataMember]
        public object Value { get; set; }

        public string[] ToCollectionList()
            => Value is string[] list ? list : (Value as IEnumerable<string>)?.ToArray() ?? new string[0];
    }
}
