/*
 * Contract for creating a support ticket and returning the resulting TicketRequest.
 */
using System.Threading.Tasks;

namespace Calnoren.Common.Support.Zendesk
{
    public interface ITicketService
    {
        Task<TicketRequest> CreateSupportTicketRequest(TicketRequest ticketRequest);
    }
}
