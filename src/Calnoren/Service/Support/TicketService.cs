/*
 * Opens a support ticket by passing the request unchanged to the injected request client and
 * returning its task; a null client is refused at construction.
 */
using System;
using System.Threading.Tasks;
using Calnoren.Common.Support.Zendesk;

namespace Calnoren.Service.Support
{
    /// <summary>Opens support tickets in the help centre.</summary>
    public class TicketService : ITicketService
    {
        private readonly ZendeskSupportRequest _request;

        public TicketService(ZendeskSupportRequest request)
        {
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }

        public Task<TicketRequest> CreateSupportTicketRequest(TicketRequest ticketRequest) => _request.CreateTicket(ticketRequest);
    }
}
