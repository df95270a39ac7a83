using Foundation.Common.Rpc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Foundation.Common.Data;

namespace Calnoren.Service.Configuration
{
    /// <summary>Well-known user setting keys.</summary>
    public static class UserSettingKeys
    {
        public static readonly Guid BlockFilter = new Guid("8aca5e6f-8ab3-456b-a034-c041be09836b");
        public static readonly Guid PreventIpLeak = new Guid("561d0438-ce0c-451d-a593-5808620497ba");
        public static readonly Guid AppOptimizationMode = new Guid("04b275b0-717c-48e3-99b6-8a2e7912780f");
    }

    /// <summary>A user setting: a key and where its value is read from and written to.</summary>
    public sealed class UserSetting
    {
        private readonly Func<object> _read;
        private readonly Action<object> _write;

        public UserSetting(Guid key, Func<object> read, Action<object> write)
        {
            Key = key;
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _write = write ?? throw new ArgumentNullException(nameof(write));
        }

        public Guid Key { get; }

        public object Value
        {
            get => _read();
            set => _write(value);
        }
    }

    public interface IUserSettingsProvider
    {
        IEnumerable<UserSetting> Query();
    }

    /// <summary>
    /// Holds the user settings that providers registered; a value written under a key nobody registered is kept in
    /// memory from then on.
    /// </summary>
    public sealed class UserSettingsManager
    {
        private readonly ConcurrentDictionary<Guid, UserSetting> _settings = new ConcurrentDictionary<Guid, UserSetting>();

        public void RegisterSetting(UserSetting setting)
        {
            if (setting == null) throw new ArgumentNullException(nameof(setting));
            _settings[setting.Key] = setting;
        }

        public bool TryGetValue(Guid key, out object value)
        {
            value = null;
            if (!_settings.TryGetValue(key, out var setting)) return false;
            value = setting.Value;
            return true;
        }

        public void SetValue(Guid key, object value)
        {
            _settings.GetOrAdd(key, k =>
            {
                var kept = Valuable.Create<object>(null);
                return new UserSetting(k, () => kept.Value, v => kept.Value = v);
            }).Value = value;
        }

        /// <summary>The setting under the key as metadata, read on each access; null while it has no value.</summary>
        public IValueProvider<KeyedValueMetadata> Observe(Guid key)
            => ValueProvider.Create(() => TryGetValue(key, out var value) ? new KeyedValueMetadata { Key = key, Value = value } : null);
    }
}
