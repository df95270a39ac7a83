/*
 * Two thin wrappers over injected stored values: each manager reads the general or network
 * settings through GetSettings and replaces the whole stored value through UpdateSettings. Both
 * reject a null store when constructed and a null settings object on update, so neither holds a
 * null store.
 */
using System;
using Calnoren.Common.Rpc;
using Calnoren.Service.Configuration;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.Common
{
    /// <summary>Reads and writes the stored general settings.</summary>
    public sealed class GeneralSettingsManager
    {
        private readonly IValuable<GeneralSettingsData> _settings;

        public GeneralSettingsManager([Key(Keys.GeneralSettings)] IValuable<GeneralSettingsData> settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public GeneralSettingsData GetSettings() => _settings.Value;

        public void UpdateSettings(GeneralSettingsData settings)
        {
            // Stores the argument's Value2 rather than the argument itself; a null argument throws
            // before Value2 is read.
            _settings.Value = (settings ?? throw new ArgumentNullException(nameof(settings))).Value2;
        }
    }

    /// <summary>Reads and writes the stored network settings.</summary>
    public sealed class NetworkSettingsManager
    {
        private readonly IValuable<NetworkSettingsData> _settings;

        public NetworkSettingsManager([Key(Keys.NetworkSettings)] IValuable<NetworkSettingsData> settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public NetworkSettingsData GetSettings() => _settings.Value;

        public void UpdateSettings(NetworkSettingsData settings)
        {
            _settings.Value = settings ?? throw new ArgumentNullException(nameof(settings));
        }
    }
}
