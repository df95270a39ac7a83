// Stand-in for the maker's firewall driver (Foundation.Vpn.Firewall): no driver here; it keeps what it is told.
using System.Collections.Generic;

namespace Foundation.Vpn.Firewall
{
    public interface IFirewall
    {
        bool IsEnabled { get; }

        bool PreventIpLeak { get; set; }

        IReadOnlyCollection<string> BypassProcesses { get; set; }
    }

    /// <summary>The net-filter driver stand-in: disabled (no driver) unless a test enables it.</summary>
    public sealed class NetFilterSdkFirewall : IFirewall
    {
        public bool IsEnabled { get; private set; }

        public bool PreventIpLeak { get; set; }

        public IReadOnlyCollection<string> BypassProcesses { get; set; } = new string[0];

        /// <summary>Makes the stand-in behave as if the driver were installed (or removed).</summary>
        public void SetDriverInstalled(bool installed) => IsEnabled = installed;
    }
}
