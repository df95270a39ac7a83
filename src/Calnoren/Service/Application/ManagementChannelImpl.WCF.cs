/*
 * Adds the channel's lazily built feature accessor and its own service registration. It also adds
 * the handler that applies a client's language to the process's default UI culture.
 */
using Foundation.Vpn.Sdk;
using System;
using System.Globalization;
using Foundation.Common;
using Foundation.Vpn.Sdk.IoC;
using Calnoren.Service.Common;
using Calnoren.Service.Management;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl
    {
        private Features _features;

        /// <summary>
        /// Built from the registry on first use, then reused for later calls.
        /// </summary>
        private Features Features => _features ?? (_features = new Features(_serviceRegistry));

        /// <summary>The channel's own services: the run state as graceful checker.</summary>
        private void RegisterServices(IServiceRegistrar registrar)
        {
            // Resolving IGracefulCloseChecker yields the service run state.
            registrar.RegisterSingleton<IGracefulCloseChecker, global::ServiceState.ServiceRunState>();
        }

        /// <summary>A new client language: later replies and faults are formatted in it.</summary>
        private void UpdateWcfConnection(object sender, ValueEventArgs<string> args)
        {
            var code = args.Value;
            // A null or empty code leaves the current culture unchanged.
            if (string.IsNullOrEmpty(code))
            {
                return;
            }
            try
            {
                var culture = CultureInfo.GetCultureInfo(code);
                // Sets the default for threads that have not set their own UI culture. Threads
                // that already chose a culture explicitly keep it.
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                Logger.Trace(CultureInfo.InvariantCulture, "Client language set to {0}.", culture.Name);
            }
            catch (CultureNotFoundException ex)
            {
                // An unrecognised code is logged, and the previous culture stays in force.
                Logger.Warn(ex, "Unknown client language {0}.", code);
            }
        }
    }
}
