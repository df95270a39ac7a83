using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;

namespace Calnoren.Service.Management
{
    /// <summary>Hosts the management channel on net.tcp on localhost at <see cref="PublicPorts.ManagementChannel"/>.</summary>
    public static class ServiceHostFactory
    {
        public static Uri ManagementChannelAddress =>
            new Uri("net.tcp://localhost:" + PublicPorts.ManagementChannel + "/ManagementChannel");

        /// <summary>Creates and opens a host for the single channel instance, with the given endpoint behaviors.</summary>
        public static Task<ICommunicationObject> CreateAsync(object serviceInstance, IEnumerable<IEndpointBehavior> endpointBehaviors)
        {
            return Task.Run(() =>
            {
                var host = new ServiceHost(serviceInstance);
                try
                {
                    // Mono's host takes only ServiceBehaviorAttribute from the class; the class's
                    // other service behaviors (its ErrorHandlerBehavior) are added here.
                    foreach (IServiceBehavior behavior in serviceInstance.GetType().GetCustomAttributes(typeof(IServiceBehavior), true))
                    {
                        if (!host.Description.Behaviors.Contains(behavior.GetType()))
                        {
                            host.Description.Behaviors.Add(behavior);
                        }
                    }
                    var binding = new NetTcpBinding(SecurityMode.None)
                    {
                        MaxReceivedMessageSize = 16 * 1024 * 1024,
                        ReceiveTimeout = TimeSpan.MaxValue
                    };
                    var endpoint = host.AddServiceEndpoint(typeof(IManagementChannel), binding, ManagementChannelAddress);
                    foreach (var behavior in endpointBehaviors)
                    {
                        endpoint.Behaviors.Add(behavior);
                    }
                    TaskOperationBehavior.Apply(endpoint.Contract);
                    host.Open();
                    return (ICommunicationObject) host;
                }
                catch
                {
                    host.Abort();
                    throw;
                }
            });
        }
    }
}
