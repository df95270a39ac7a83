namespace Calnoren.Service.Backend.Network
{
    /// <summary>The channel resolves this service but calls none of its members.</summary>
    public interface IIPAddressService
    {
    }

    public sealed class IPAddressService : IIPAddressService
    {
    }
}
