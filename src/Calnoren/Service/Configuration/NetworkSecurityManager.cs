/*
 * Exposes two network-security switches to the user-settings mechanism and two service states read
 * on demand. Each UserSetting binds a key to a getter and setter: the block filter goes to
 * NetworkLayerConfiguration, IP-leak prevention to the stored general settings. The state
 * providers read the firewall's and block filter's current values on each query, so nothing is
 * cached here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Calnoren.Common.Rpc;
using Calnoren.Service.Common;
using Calnoren.Service.DataPath;
using Foundation.Common.Data;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.Configuration
{
    public interface IServiceStatesProvider
    {
        IEnumerable<ServiceState> Query();
    }

    /// <summary>
    /// The network security switches (block filter, IP-leak prevention) as user settings, and the firewall and
    /// block-filter states.
    /// </summary>
    public sealed class NetworkSecurityManager : IUserSettingsProvider, IServiceStatesProvider
    {
        private readonly IFirewall _firewall;
        private readonly NetworkLayerConfiguration _networkLayer;
        private readonly IValuable<GeneralSettingsData> _generalSettings;

        public NetworkSecurityManager(
            IFirewall firewall,
            NetworkLayerConfiguration networkLayer,
            [Key(Keys.GeneralSettings)] IValuable<GeneralSettingsData> generalSettings)
        {
            _firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
            _networkLayer = networkLayer ?? throw new ArgumentNullException(nameof(networkLayer));
            _generalSettings = generalSettings ?? throw new ArgumentNullException(nameof(generalSettings));
        }

        /// <summary>
        /// The iterator is lazy: each enumeration builds new UserSetting objects over the same
        /// backing stores.
        /// </summary>
        IEnumerable<UserSetting> IUserSettingsProvider.Query()
        {
            // Convert.ToBoolean with the invariant culture accepts bools, numbers (nonzero is
            // true) and "True"/"False" strings; other input throws.
            yield return new UserSetting(UserSettingKeys.BlockFilter,
                () => _networkLayer.BlockFilter,
                v => _networkLayer.BlockFilter = Convert.ToBoolean(v, CultureInfo.InvariantCulture));
            yield return new UserSetting(UserSettingKeys.PreventIpLeak,
                () => _generalSettings.Value.PreventIPLeak,
                v =>
                {
                    // The change is made on the Value2 object and then assigned back to Value, so
                    // the new settings go through the store's setter.
                    var settings = _generalSettings.Value.Value2;
                    settings.PreventIPLeak = Convert.ToBoolean(v, CultureInfo.InvariantCulture);
                    _generalSettings.Value = settings;
                });
        }

        IEnumerable<ServiceState> IServiceStatesProvider.Query()
        {
            yield return new ServiceState(ServiceStateKey.IsFirewallEnabled, ValueProvider.Create(() => _firewall.IsEnabled));
            yield return new ServiceState(ServiceStateKey.IsBlockFilterEnabled, ValueProvider.Create(() => _networkLayer.BlockFilter));
        }
    }
}
