/*
 * Registers the configuration, firewall and network-settings singletons. It also adds helpers that
 * resolve settings objects from the registry and report whether the premium and advanced settings
 * categories are available.
 */
using Foundation.Common.Rpc;
using System.Linq;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Networking;
using Foundation.Vpn.Sdk;
using Calnoren.Common.Rpc;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using VpnService.Components;

namespace Calnoren.Service.Application
{
  public partial class ManagementChannelImpl
  {
    /// <summary>
    /// Resolved on each access. Because ApplicationOptions is registered as a singleton, every read
    /// returns the same instance.
    /// </summary>
    private ApplicationOptions _applicationOptions => _serviceRegistry.GetInstance<ApplicationOptions>();

    /// <summary>The user's app optimization mode, a user setting the client writes.</summary>
    private IValueProvider<KeyedValueMetadata> _optimizationMode => _userSettingsManager.Observe(UserSettingKeys.AppOptimizationMode);

    private Foundation.Update.IUpdateService _updateService => _serviceRegistry.GetInstance<Foundation.Update.IUpdateService>();

    private void RegisterConfigurationServices(IServiceRegistrar registrar)
    {
      registrar.RegisterSingleton<ApplicationOptions>();
      registrar.RegisterSingleton<IConfigurationManager, ServiceConfigurationManager>();
      registrar.RegisterSingleton<AdvancedConfiguration>();
      registrar.RegisterSingleton<GeneralSettingsManager>();
      registrar.RegisterSingleton<NetworkSettingsManager>();
      // The channel's own settings manager, which exists only once the constructor has passed the registry build.
      registrar.RegisterSingleton(registry => new UserSettings(_userSettingsManager));
      registrar.RegisterSingleton<IServiceStateAggregatorInternal, ServiceStateAggregator>();
      registrar.RegisterSingleton<IExperimentsDiscoverer, ExperimentsDiscoverer>();
      registrar.RegisterSingleton<IFirstRunService, FirstRunService>();
      registrar.RegisterSingleton<IFirewall, NetFilterSdkFirewall>();
      registrar.RegisterSingleton<NetworkSecurityManager>();
      registrar.RegisterSingleton<INetworkChangePropertiesProvider, NetworkChangePropertiesProvider>();
      // Resolving INetworkChangePropertiesProvider yields the settings-aware provider wrapping
      // NetworkChangePropertiesProvider.
      registrar.RegisterSingletonDecorator<INetworkChangePropertiesProvider, SettingsNetworkChangePropertiesProvider>();
    }

    /// <summary>
    /// Answers at once with the user's current premium flag, as a completed task.
    /// </summary>
    private Task<bool> IsPremiumCategoryAvailable() => Task.FromResult(_userStatus.IsPremium);

    /// <summary>
    /// True only when the configuration manager lists at least one property for the argument false.
    /// With none, the category is reported as unavailable.
    /// </summary>
    private Task<bool> IsAdvancedCategoryAvailable() => Task.FromResult(_configurationManager.GetAllProperties(false).Any());

    /// <summary>
    /// A null argument is replaced by a default instance, so Value2 is never read from null.
    /// </summary>
    private static GeneralSettingsData ConvertToGeneralSettingsData(GeneralSettingsData settings)
      => (settings ?? new GeneralSettingsData()).Value2;
  }
}
