using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Calnoren.Common.Wcf
{
    public static class CommunicationObjectExtensions
    {
        /// <summary>Closes the object on the thread pool within the timeout; failures fault the task.</summary>
        public static Task CloseAsync(this ICommunicationObject communicationObject, TimeSpan timeout)
        {
            return Task.Run(() => communicationObject.Close(timeout));
        }
    }
}
