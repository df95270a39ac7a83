/*
 * Provides the service-side setup helpers and the settings and support endpoints of the management
 * channel, and runs every wrapped endpoint through one error-handling pattern. The static helpers
 * build identity data: the local time zone as an IANA name, and a product descriptor whose update
 * channel is derived from a stored client tag. InitializeNotificationChannel connects two
 * notification services to the shared _eventsBroadcaster, so incoming notifications and marketing
 * messages are pushed on to channel clients. The SafeInvoke and SafeInvokeAsync overloads run an
 * operation, log any exception under the calling member's name, and rethrow it as a
 * FaultException<GenericOperationFault>. Most public endpoints resolve their component from
 * Features on each call and pass the work through one of these wrappers.
 */
using Foundation.Common;
using Foundation.Common.Actions;
using Foundation.Common.Data;
using Foundation.Common.Debugging;
using Foundation.Common.Diagnostics;
using Foundation.Common.Firewall;
using Foundation.Common.Networking;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Rpc;
using Foundation.Common.Security;
using Foundation.Common.Tasks;
using Foundation.Common.Threading;
using Foundation.Common.Tracking;
using Foundation.Common.Update;
using Foundation.Common.Update.Channels;
using Foundation.Common.Utils;
using Foundation.Extensions;
using VpnService.Components;
using Foundation.NativeCrashReport;
using Foundation.Update;
using Foundation.Vpn;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Client;
using Foundation.Vpn.Client.Experimental;
using Foundation.Vpn.Client.Notifications;
using Foundation.Vpn.Client.Transport;
using Foundation.Vpn.Client.Transport.Controllers.ProcessBypass;
using Foundation.Vpn.Client.Transport.Controllers.Recovery;
using Foundation.Vpn.Common;
using Foundation.Vpn.Diagnostics;
using Foundation.Vpn.Firewall;
using Foundation.Vpn.Netfilter;
using Foundation.Vpn.Premium;
using Foundation.Vpn.Proxy;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Servers;
using Foundation.Vpn.Support;
using Foundation.Vpn.Support.CrashReport;
using Foundation.Vpn.Tasks.NetFilterSdk;
using Foundation.Vpn.Tracking;
using Foundation.Vpn.Update;
using Calnoren.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Rpc.Extensions;
using Calnoren.Common.Rpc.Imc;
using Calnoren.Common.Support;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Common.Wcf;
using Calnoren.PrivateDns.Client;
using Calnoren.Service;
using Calnoren.Service.Actions;
using Calnoren.Service.Client.LegacySettingsMigration;
using Calnoren.Service.Common;
using Calnoren.Service.Management;
using Calnoren.Service.Tasks;
using Calnoren.Service.Tasks.Daemon.BandwidthLimitEnforcerTasks;
using Calnoren.Service.Tasks.Daemon.NotificationChannelTasks;
using Calnoren.Service.Tasks.Daemon.UpdateDeliveryTasks;
using Calnoren.Service.Tracking;
using Calnoren.Service.Update;
using NLog;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using TimeZoneConverter;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl
    {
        /// <summary>
        /// Converts the local Windows time zone id to an IANA name with TZConvert. For example,
        /// "Pacific Standard Time" maps to "America/Los_Angeles". If no mapping exists, it logs a
        /// warning and returns an empty string, so callers get a string and never null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetTimeZone()
        {
            // ret stays null unless the translation succeeds, and the final coalesce turns that
            // null into string.Empty.
            string? ret = default;

            TimeZoneInfo localZone = TimeZoneInfo.Local;
            if (TZConvert.TryWindowsToIana(localZone.Id, out string? ianaTimeZoneName))
            {
                ret = ianaTimeZoneName;
            }
            else
            {
                // The invariant culture keeps the formatting of the log message the same whatever
                // the service's current culture is.
                Logger.Warn(CultureInfo.InvariantCulture, "Cannot find IANA translation for {TimeZone}", localZone.Id);
            }

            return ret ?? string.Empty;
        }

        /// <summary>
        /// Builds the product descriptor from three sources: fixed canonical names, the executing
        /// process image, and version and release data read through extension methods on the
        /// assembly that contains ManagementChannelImpl.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IProductInstance CreateProductInstance(IDataContainer dataContainer)
        {
            // The client tag is a live provider backed by dataContainer. The same instance goes
            // into Tag and into the channel computation, so the channel follows any change to the
            // stored tag.
            var clientTagProvider = dataContainer.CreateValuable<string>(UpdateConstants.ClientTagSetting, "ClientTag");
            var channelProvider = CreateChannelProvider(clientTagProvider);
            var assembly = typeof(ManagementChannelImpl).Assembly;
            
            // MainModule can be null, and in that case FullImageName falls back to an empty string
            // instead of throwing.
            return new ProductInstance
            {
                FullImageName = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty,
                DisplayName = assembly.GetProductName(),
                PrimaryCanonicalName = "wifimanager-win",
                AlternativeCanonicalNames = ImmutableArray.Create("wifiman-win", "wifiman_win"),
                Brand = "wifiman-win",
                DeviceHash = UserHash.Provider,
                PackageId = "wifiman-win",
                Tag = clientTagProvider,
                Channel = channelProvider,
                Release = assembly.GetProductRelease(),
                Version = assembly.GetProductVersion()
            };
        }

        /// <summary>
        /// Derives the update channel from the client tag by projecting each tag value through
        /// RecoveryHelpers.DetermineUpdateChannel. A quirk setting named "Update.Channel" comes
        /// first in the coalesce, ahead of the tag-derived channel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IValueProvider<string> CreateChannelProvider(IValueProvider<string> clientTagProvider)
        {
            var updateChannelProvider = clientTagProvider.Project(RecoveryHelpers.DetermineUpdateChannel);
            var quirkUpdateChannelProvider = Quirks.Instance.Get<string>("Update.Channel");
            return ValueProvider.Coalesce(quirkUpdateChannelProvider, updateChannelProvider);
        }

        /// <summary>
        /// Runs the load query on the default thread-pool scheduler. The instance is passed as the
        /// state argument and cast back inside the delegate, so the lambda captures nothing. Any
        /// exception from the query is stored in the returned task as it is, because this method
        /// does not use SafeInvokeAsync.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<double> GetServerLoad()
        {
            return Task.Factory.StartNew(state => ((ManagementChannelImpl) state).Features.Get<Foundation.Vpn.Client.LoadMonitor>().GetServerLoad(),
                this, CancellationToken.None, TaskCreationOptions.PreferFairness, TaskScheduler.Default);
        }

        /// <summary>
        /// Subscribes the two handlers below to the marketing-message service and the general
        /// notification service resolved from the registry. The handlers are attached with +=, so a
        /// second call would subscribe them again, and each notification would then be broadcast
        /// twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeNotificationChannel(IServiceRegistry serviceRegistry)
        {
            var marketingMessageChannelService = serviceRegistry.GetInstance<INotificationChannelService<MarketingMessage>>();
            var notificationChannelService = serviceRegistry.GetInstance<INotificationChannelService<NotificationMetadata>>();

            marketingMessageChannelService.NotificationReceived += HandleMarketingNotificationReceived;
            notificationChannelService.NotificationReceived += HandleNotificationReceived;
        }

        /// <summary>
        /// Forwards the notification payload unchanged to the broadcaster, on whatever thread the
        /// notification service raises the event.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleNotificationReceived(object sender, ValueEventArgs<NotificationMetadata> args)
        {
            _eventsBroadcaster.OnNotification(args.Value);
        }

        /// <summary>
        /// Forwards the marketing message payload unchanged to the broadcaster, on the raising
        /// thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleMarketingNotificationReceived(object sender, ValueEventArgs<MarketingMessage> args)
        {
            _eventsBroadcaster.OnMarketingMessage(args.Value);
        }
        
        /// <summary>
        /// The compiler fills in caller with the name of the endpoint that calls this wrapper, even
        /// when the call is made from inside a lambda. For example, GetSections produces the
        /// Operation "GetSections". Because the await sits inside the try, both kinds of failure
        /// are converted: an exception thrown synchronously by action() and a fault of the task it
        /// returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TResult>(Func<Task<TResult>> action, [CallerMemberName] string? caller = null)
        {
            try
            {
                return await action();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                // GetBaseException follows the inner-exception chain to the innermost exception.
                // For example, an InvalidOperationException wrapping a TimeoutException reports
                // the TimeoutException's message as the problem.
                var problem = ex.GetBaseException().Message;
                // A new exception is thrown instead of the original. The full exception and stack
                // trace survive only in the log entry above, and the client sees just the fault
                // detail.
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// The argument-taking overloads pass their arguments to action in the same order. Apart
        /// from that, they behave exactly like the parameterless form.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TArg1, TResult>(Func<TArg1, Task<TResult>> action, TArg1 arg1, [CallerMemberName] string? caller = null)
        {
            try
            {
                return await action(arg1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Same as the one-argument form, with two arguments forwarded in order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TArg1, TArg2, TResult>(Func<TArg1, TArg2, Task<TResult>> action, TArg1 arg1, TArg2 arg2, [CallerMemberName] string? caller = null)
        {
            try
            {
                return await action(arg1, arg2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Same pattern with three forwarded arguments. No overload here takes more than three.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<TResult> SafeInvokeAsync<TArg1, TArg2, TArg3, TResult>(Func<TArg1, TArg2, TArg3, Task<TResult>> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, [CallerMemberName] string? caller = null)
        {
            try
            {
                return await action(arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// The non-generic Task overloads follow the same conversion rules but complete without a
        /// result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync(Func<Task> action, [CallerMemberName] string? caller = null)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Awaits action(arg1) inside the try, so a synchronous throw and a faulted task are both
        /// converted to the fault.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync<TArg1>(Func<TArg1, Task> action, TArg1 arg1, [CallerMemberName] string? caller = null)
        {
            try
            {
                await action(arg1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Two-argument form of the result-less async wrapper, with the arguments forwarded in
        /// order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync<TArg1, TArg2>(Func<TArg1, TArg2, Task> action, TArg1 arg1, TArg2 arg2, [CallerMemberName] string? caller = null)
        {
            try
            {
                await action(arg1, arg2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Three-argument form of the result-less async wrapper.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task SafeInvokeAsync<TArg1, TArg2, TArg3>(Func<TArg1, TArg2, TArg3, Task> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, [CallerMemberName] string? caller = null)
        {
            try
            {
                await action(arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// The synchronous wrappers catch only exceptions thrown while action runs. If the returned
        /// value is a Task or a lazily evaluated sequence, failures that happen later escape the
        /// wrapper and are not converted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TResult>(Func<TResult> action, [CallerMemberName] string? caller = null)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// One-argument synchronous form. The argument is forwarded unchanged to action.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TArg1, TResult>(Func<TArg1, TResult> action, TArg1 arg1, [CallerMemberName] string? caller = null)
        {
            try
            {
                return action(arg1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Two-argument synchronous form with the same logging and fault conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TArg1, TArg2, TResult>(Func<TArg1, TArg2, TResult> action, TArg1 arg1, TArg2 arg2, [CallerMemberName] string? caller = null)
        {
            try
            {
                return action(arg1, arg2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Three-argument synchronous form with the same logging and fault conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TResult SafeInvoke<TArg1, TArg2, TArg3, TResult>(Func<TArg1, TArg2, TArg3, TResult> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, [CallerMemberName] string? caller = null)
        {
            try
            {
                return action(arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// The Action overloads are for endpoints with no return value. They apply the same
        /// log-then-fault conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke(Action action, [CallerMemberName] string? caller = null)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// One-argument Action form. Exceptions thrown by action(arg1) become the fault.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke<TArg1>(Action<TArg1> action, TArg1 arg1, [CallerMemberName] string? caller = null)
        {
            try
            {
                action(arg1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Two-argument Action form with the same conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke<TArg1, TArg2>(Action<TArg1, TArg2> action, TArg1 arg1, TArg2 arg2, [CallerMemberName] string? caller = null)
        {
            try
            {
                action(arg1, arg2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Three-argument Action form with the same conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SafeInvoke<TArg1, TArg2, TArg3>(Action<TArg1, TArg2, TArg3> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, [CallerMemberName] string? caller = null)
        {
            try
            {
                action(arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred at {Caller} channel call.", caller);

                var problem = ex.GetBaseException().Message;
                throw CreateFaultException(caller, problem);
            }
        }

        /// <summary>
        /// Packs the operation name and the problem text into the fault detail. Every fault shares
        /// the same fixed reason text, so clients tell failures apart only by Operation and
        /// Problem. Operation is null only if a caller explicitly passes null for caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static FaultException<GenericOperationFault> CreateFaultException(string? operation, string problem)
        {
            var fault = new GenericOperationFault
            {
                Operation = operation,
                Problem = problem
            };
            return new FaultException<GenericOperationFault>(fault, "Exception occurred during processing of the channel request.");
        }

        /// <summary>
        /// Resolves GeneralSettingsManager inside the lambda, so a failure to resolve it is also
        /// logged and turned into a fault. The manager's settings are converted with
        /// ConvertToGeneralSettingsData before being returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GeneralSettingsData GetGeneralSettings()
        {
            return SafeInvoke(() => ConvertToGeneralSettingsData(Features.Get<GeneralSettingsManager>().GetSettings()));
        }

        /// <summary>
        /// Only settings.Value2 reaches the manager. If settings is null, the resulting
        /// NullReferenceException is raised inside the lambda and comes back to the client as a
        /// fault with Operation "SetGeneralSettings".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGeneralSettings(GeneralSettingsData settings)
        {
            SafeInvoke(() => Features.Get<GeneralSettingsManager>().UpdateSettings(settings.Value2));
        }

        /// <summary>
        /// Unlike the general settings, the network settings object from the manager is returned
        /// without conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkSettingsData GetNetworkSettings()
        {
            return SafeInvoke(() => Features.Get<NetworkSettingsManager>().GetSettings());
        }

        /// <summary>
        /// Passes the incoming network settings object straight to the manager, without conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNetworkSettings(NetworkSettingsData settings)
        {
            SafeInvoke(() => Features.Get<NetworkSettingsManager>().UpdateSettings(settings));
        }

        /// <summary>
        /// Returns the metadata array produced by AdvancedConfiguration.GetValues as it is, wrapped
        /// only for error conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigurablePropertyMetadata[] GetAdvancedConfiguration()
        {
            return SafeInvoke(() => Features.Get<AdvancedConfiguration>().GetValues());
        }

        /// <summary>
        /// Hands the whole property array to AdvancedConfiguration in a single call, so any failure
        /// reports Operation "UpdateAdvancedConfiguration".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAdvancedConfiguration(ConfigurablePropertyMetadata[] properties)
        {
            SafeInvoke(() => Features.Get<AdvancedConfiguration>().UpdateValues(properties));
        }

        /// <summary>
        /// Reports the current IsEnabled state of _netFilterSdkFirewall directly, without going
        /// through Features or SafeInvoke.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanBypassProcesses()
        {
            return _netFilterSdkFirewall.IsEnabled;
        }

        /// <summary>
        /// Passes the requested keys to UserSettings unchanged. How an empty or null key array is
        /// handled is decided by UserSettings.QueryValues.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public KeyedValueMetadata[] QueryUserSettings(Guid[] keys)
        {
            return SafeInvoke(() => Features.Get<UserSettings>().QueryValues(keys));
        }

        /// <summary>
        /// Hands the keyed values to UserSettings in a single call, wrapped for error conversion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUserSettings(KeyedValueMetadata[] settings)
        {
            SafeInvoke(() => Features.Get<UserSettings>().UpdateValues(settings));
        }

        /// <summary>
        /// Uses the async wrapper, so a faulted lookup reaches the client as a
        /// GenericOperationFault with Operation "GetSections". The locale is passed through
        /// unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<Section[]> GetSections(string locale)
        {
            return SafeInvokeAsync(() => Features.Get<ZendeskSupportRequest>().GetSections(locale));
        }
    }
}
