using System;
using Foundation.Common;
using Foundation.Common.Rpc.Subscription;

namespace Calnoren.Service.Configuration
{
    /// <summary>Holds the one upsell request the UI has to show, until the UI confirms it.</summary>
    public interface IUpsellRequestsManager
    {
        event EventHandler<ValueEventArgs<UpsellRequest>> UpsellRequested;

        /// <summary>The pending request, or null.</summary>
        UpsellRequest TryGetRequest();

        void ConfirmRequest(UpsellRequest request);

        /// <summary>Makes the request pending, replacing any other.</summary>
        void RequestUpsell(UpsellRequest request);

        /// <summary>Makes the request pending unless the user is premium or another request is pending.</summary>
        bool TryRequestUpsell(UpsellRequest request);
    }
}
