/*
 * Answers management channel requests: service-state lookups key by key, completing the first run,
 * starting quick protect, bandwidth usage, and subscription and purchase calls passed to the
 * purchase facade through SafeInvokeAsync. The first-run and quick-protect methods log failures
 * and rethrow them as fault exceptions carrying the innermost exception's message. The state and
 * port lookups instead log and return null or an empty string. GetClientPort runs netstat and
 * picks out the local port of the first connection that touches the management channel port.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using Calnoren.Common.Installation;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support;
using Calnoren.Common.Wcf;
using Calnoren.Security.Authorization;
using Calnoren.Service.Common;
using NLog;
using Foundation.Analytics;
using Foundation.Analytics.Events;
using Foundation.Common;
using Foundation.Common.Diagnostics;
using Foundation.Common.Errors;
using Foundation.Common.Installation;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Networking;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Security;
using Foundation.Common.Threading;
using Foundation.Premium;
using Foundation.Update;
using Foundation.Vpn;
using Foundation.Vpn.Sdk;


namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable, IDisposable
    {
        #region Private Methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        private KeyedValueMetadata[] GetServiceStateMetadata(Guid[] keys)
        {
            // One entry per key, in the keys' order, so results line up with the request;
            // duplicate keys are each looked up again, and an empty key array yields an empty
            // result.
            var metadata = new KeyedValueMetadata[keys.Length];
           
            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                metadata[i] = new KeyedValueMetadata
                {
                    Key = key, Value = GetServiceState(key)
                };
            }
            
            return metadata;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private object GetServiceState(Guid guid)
        {
            // A failing key still gets an entry, with a null Value, so one bad state does not fail
            // the whole batch; a caller can't tell this from a state that really is null.
            try
            {
                return _serviceStateAggregator.GetState(guid);
            }
            catch (Exception e)
            {
                Logger.Error(e, "failed to get service state {0}", guid);
            }
            
            return null;
        }

        #endregion
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task CompleteFirstRun()
        {
            try
            {
                // Ends the first run as SetClientState does for a client state without it.
                await SetClientState(new ClientState(false));
            }
            catch (Exception error)
            {
                // The full error is logged here, but the caller only gets the base exception's
                // message inside the fault.
                Logger.Error(error, "{0}", "an exception occurred while completing first run");
                var message = error.GetBaseException().Message;
                throw CreateFaultException("an exception occurred while completing first run", message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task<string> GetClientPort()
        {
            // The blocking netstat run and read happen only after this switch.
            await ContextEx.SwitchToThreadPool(true);
            // Stays empty when no line matches or anything throws, so callers must treat an empty
            // string as "port unknown".
            var port = string.Empty;

            try
            {
                // UseShellExecute must be false for RedirectStandardOutput to be allowed.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "netstat",
                    Arguments = "-ano",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };

                using (var p = new Process {StartInfo = startInfo })
                {
                    p.Start();

                    // ReadToEnd returns once netstat closes its output, so the whole table is
                    // parsed in one pass.
                    var lines = p.StandardOutput
                        .ReadToEnd()
                        .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    // Takes the first line (Proto, Local Address, Foreign Address, ...) whose local
                    // or foreign address ends in the management channel port.
                    var channelPort = ":" + PublicPorts.ManagementChannel;
                    // A null separator array splits on any whitespace, and RemoveEmptyEntries
                    // collapses netstat's column padding. The leading colon in channelPort stops a
                    // port that merely ends in the same digits from matching. Length > 2 makes
                    // sure both address columns exist.
                    var columns = lines.Select(t => t.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries))
                        .FirstOrDefault(t => t.Length > 2 && (t[1].EndsWith(channelPort) || t[2].EndsWith(channelPort)));

                    if (columns != null)
                    {
                        // Keeps the port of the local address, the text after its last colon, so
                        // an IPv6 address in brackets is passed over.
                        port = columns[1].Substring(columns[1].LastIndexOf(':') + 1);
                    }
                }
            }
            catch (Exception error)
            {
                Logger.Error(error, "Failed to determine quick protect pipe");
                // Reported as well as logged, then swallowed so the empty port is returned.
                ExceptionPolicy.ReportException(error);
            }

            return port;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<bool> StartQuickProtect(string quickLocation)
        {
            try
            {
                // Connects to the quick location as ConnectTo does, with the stored protocol.
                await ConnectTo(_protocol.Value, quickLocation, ConnectionReason.User);
                return true;
            }
            catch (Exception error)
            {
                Logger.Error(error, "a failure occurred while starting quick protect at {0}", quickLocation);
                string message = error.GetBaseException()
                    .Message;
                // The base message is used as both the fault's text and its detail.
                throw CreateFaultException(message, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<UserTrafficStatistics[]> GetUserBandwidthUsage()
        {
            return await GetUserTraffics();
        }
        
        #region Subscription

        public async Task<SubscriptionConfiguration> GetSubscriptionConfiguration(bool invalidate)
        {
            // invalidate is passed straight through to the facade query.
            return await SafeInvokeAsync(_purchaseFacade.QuerySubscriptionConfiguration, invalidate, "Failed to invoke GetSubscriptionConfiguration");
        }

        public async Task<PurchaseReceipt> SubmitPayment(string plan, PaymentDetails details)
        {
            return await SafeInvokeAsync(_purchaseFacade.SubmitPayment, plan, details, "Failed to invoke SubmitPayment");
        }

        public async Task<PurchaseReceipt> SubmitUpsellDecision(UpsellProduct product, bool accept)
        {
            return await SafeInvokeAsync(_purchaseFacade.SubmitUpsellDecision, product, accept, "Failed to invoke SubmitUpsellDecision");
        }

        public async Task<bool> TryDowngradeSubscription()
        {
            return await SafeInvokeAsync(_purchaseFacade.TryDowngrade, "Failed to invoke TryDowngradeSubscription");
        }

        public async Task CloseSubscriptionNotification()
        {
            await SafeInvokeAsync(_purchaseFacade.Abandon, "Failed to invoke SubscriptionNotificationClosed");
        }

        #endregion
    }
}
