using System.Configuration;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// TCP ports the service listens on. The management channel port may be moved with the
    /// appSettings setting "ManagementChannelPort", so that tests do not collide.
    /// </summary>
    public static class PublicPorts
    {
        public const int DefaultManagementChannel = 50110;

        public static int ManagementChannel
        {
            get
            {
                var setting = ConfigurationManager.AppSettings["ManagementChannelPort"];
                return int.TryParse(setting, out var port) && port > 0 && port < 65536 ? port : DefaultManagementChannel;
            }
        }
    }
}
