using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using NLog;

namespace Calnoren.Common.Wcf
{
    /// <summary>
    /// Turns an error thrown by an operation into a fault message the client can read.
    /// Mono never sends a FaultException's reason or detail by itself, so the message is built here
    /// with the addressing fault namespace and the action of the incoming request.
    /// </summary>
    public sealed class ErrorHandlerBehavior : IErrorHandler
    {
        private const string AddressingNamespace = "http://www.w3.org/2005/08/addressing";

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public bool HandleError(Exception error)
        {
            // Mono hands the handlers the TargetInvocationException that wraps the operation's error.
            if (!((error.InnerException ?? error) is FaultException))
            {
                Logger.Error(error, "Unhandled error in a channel operation.");
            }
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // Any other error reaches the client as the plain internal-error fault, without its details.
            var faultException = error as FaultException ?? new FaultException(
                new FaultReason("The server was unable to process the request due to an internal error."), new FaultCode("InternalServiceFault"));
            var action = OperationContext.Current?.IncomingMessageHeaders?.Action;
            if (action == null)
            {
                return;
            }

            var code = new FaultCode(faultException.Code?.Name ?? "Sender", AddressingNamespace);
            var reason = faultException.Reason?.ToString() ?? faultException.Message;
            var type = faultException.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(FaultException<>))
            {
                var detail = type.GetProperty(nameof(FaultException<object>.Detail)).GetValue(faultException);
                fault = Message.CreateMessage(version, code, reason, detail, action);
            }
            else
            {
                fault = Message.CreateMessage(version, code, reason, action);
            }
        }
    }

    /// <summary>Adds <see cref="ErrorHandlerBehavior"/> to every channel dispatcher of the service.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ErrorHandlerBehaviorAttribute : Attribute, IServiceBehavior
    {
        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var dispatcher in serviceHostBase.ChannelDispatchers)
            {
                (dispatcher as ChannelDispatcher)?.ErrorHandlers.Add(new ErrorHandlerBehavior());
            }
        }
    }
}
