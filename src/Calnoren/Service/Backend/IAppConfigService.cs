using System;
using Foundation.Common;
using Foundation.Common.Rpc.Subscription;

namespace Calnoren.Service.Backend
{
    public interface IAppConfigService
    {
        /// <summary>Raised when the trial starts, ends or expires.</summary>
        event EventHandler<ValueEventArgs<TrialwareStatus>> TrialwareStatusChanged;
    }
}
