using Foundation.Common.Rpc;
using System;
using System.Linq;
using Calnoren.Service.Configuration;
using Foundation.Common.Data;

namespace Calnoren.Service.Common
{
    /// <summary>The client's view of the user settings that the settings manager holds.</summary>
    public sealed class UserSettings
    {
        private readonly UserSettingsManager _manager;

        public UserSettings(UserSettingsManager manager)
        {
            _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        }

        /// <summary>The values of the known keys, in the order asked; unknown keys are left out.</summary>
        public KeyedValueMetadata[] QueryValues(Guid[] keys)
            => (keys ?? new Guid[0])
                .Select(k => _manager.TryGetValue(k, out var value) ? new KeyedValueMetadata { Key = k, Value = value } : null)
                .Where(m => m != null)
                .ToArray();

        public void UpdateValues(KeyedValueMetadata[] settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            foreach (var setting in settings.Where(s => s != null))
            {
                _manager.SetValue(setting.Key, setting.Value);
            }
        }
    }
}
