using System;
using Foundation.Common;
using Calnoren.Common.Rpc;

namespace Calnoren.Service.Management
{
    /// <summary>Management events seen inside the service.</summary>
    public interface IManagementEventDispatcher
    {
        event EventHandler<ValueEventArgs<NetworkEventArgs>> NetworkEvent;
    }
}
