/*
 * Keeps the firewall's IP-leak prevention and bypass-process list in step with the general
 * settings, both when a connection is configured and whenever the settings value changes, and then
 * passes the options builder to the next configurator in the chain. The constructor subscribes to
 * setting changes and keeps the token, which Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using JetBrains.Annotations;
using Foundation.NetFilterSdk;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Sdk.IoC;
using Calnoren.Common.Rpc;
using NLog;

namespace Calnoren.Service.Vpn
{
    sealed class GeneralSettingsConnectionConfigurator : IVpnConnectionConfigurator, IDisposable
    {
        static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        readonly IDisposable _generalChangedToken;

        public GeneralSettingsConnectionConfigurator(
            [Key("GeneralSettingsData")] IValueProvider<GeneralSettingsData> generalSettings,
            IFirewall firewall,
            IVpnConnectionConfigurator nextConfigurator)
        {
            GeneralSettings = generalSettings.EnsureNotNull(nameof (generalSettings));
            NextConfigurator = nextConfigurator.EnsureNotNull(nameof (nextConfigurator));
            Firewall = firewall.EnsureNotNull(nameof (firewall));
            // If the subscription fails, only an error is logged, and setting changes reach the
            // firewall only at the next ConfigureOptions call.
            if (!GeneralSettings.TryObserveValueChanged(OnChangedSetting, out _generalChangedToken))
            {
                // Should not be happened.
                Logger.Error("Failed to observe setting value.");
            }
        }

        IValueProvider<GeneralSettingsData> GeneralSettings { get; }
        IFirewall Firewall { get; }
        IVpnConnectionConfigurator NextConfigurator { get; }

        public void Dispose()
        {
            _generalChangedToken.Dispose();
        }

        public async ValueTask ConfigureOptions(VpnOptionsBuilder builder, CancellationToken token)
        {
            builder.EnsureNotNull(nameof(builder));
            // With no current value, the firewall and builder are left as they are, but the chain
            // still continues.
            var settings = GeneralSettings?.Value;
            if (settings != null)
            {
                Firewall.PreventIpLeak = settings.PreventIPLeak;
                Firewall.BypassProcesses = GetBypassProcesses(settings);
                builder.PreventIPLeaks(settings.PreventIPLeak)
                    .BypassDomains(settings.BypassDomains)
                    .BypassDomainsList(settings.BypassDomainsList?.Where(x => x.IsActive).Select(x => x.Domain).ToArray() ?? new string[0])
                    .BypassAppsList(settings.BypassProcessesList?.Where(x => x.IsActive).Select(x => x.Process).ToArray() ?? new string[0]);
            }
            // This runs even when settings are null, so later configurators still get the builder.
            await NextConfigurator.ConfigureOptions(builder, token);
        }

        void OnChangedSetting(object sender, ValueEventArgs<GeneralSettingsData> eventArgs)
        {
            Firewall.PreventIpLeak = eventArgs.Value.PreventIPLeak;
            Firewall.BypassProcesses = GetBypassProcesses(eventArgs.Value);
        }

        static IReadOnlyCollection<string> GetBypassProcesses([NotNull] GeneralSettingsData settings)
        {
            var bypassProcesses = new string[0];
            // The firewall bypass list depends on BypassDomains, unlike the builder's app list.
            // For example, two active processes with BypassDomains false give an empty array, and
            // with it true give both names.
            if (settings.BypassDomains && (settings.BypassProcessesList != null))
                bypassProcesses = settings.BypassProcessesList.Where(x => x.IsActive).Select(x => x.Process).ToArray();
            return bypassProcesses;
        }
    }
}
