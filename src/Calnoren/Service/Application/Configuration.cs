namespace Calnoren.Service.Application
{
    /// <summary>Names the channel uses for its files (Configuration.VpnLogFileName in GetState).</summary>
    internal static class Configuration
    {
        public const string VpnLogFileName = "vpn.log";
    }
}
