using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Calnoren.Common.Wcf
{
    /// <summary>Events of the client channels a host accepts.</summary>
    public interface IChannelEvents
    {
        /// <summary>Raised once for each client (session), when its first request arrives.</summary>
        event EventHandler ChannelConnected;
    }

    /// <summary>
    /// Endpoint behavior that watches the requests of the endpoint and raises
    /// <see cref="ChannelConnected"/> the first time a client is seen. A client is known by its session: Mono hands
    /// over a new channel with every request.
    /// </summary>
    public sealed class ChannelEventsBehavior : IEndpointBehavior, IChannelEvents, IDispatchMessageInspector
    {
        private readonly HashSet<object> _channels = new HashSet<object>();

        public event EventHandler ChannelConnected;

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            if (channel == null)
            {
                return null;
            }

            lock (_channels)
            {
                if (!_channels.Add(channel.SessionId ?? (object) channel))
                {
                    return null;
                }
            }

            channel.Closed += HandleChannelEnded;
            channel.Faulted += HandleChannelEnded;
            ChannelConnected?.Invoke(this, EventArgs.Empty);
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        private void HandleChannelEnded(object sender, EventArgs args)
        {
            var channel = (IClientChannel) sender;
            channel.Closed -= HandleChannelEnded;
            channel.Faulted -= HandleChannelEnded;
            lock (_channels)
            {
                _channels.Remove(channel.SessionId ?? (object) channel);
            }
        }
    }
}
