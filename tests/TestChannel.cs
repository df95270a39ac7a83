using System.Threading.Tasks;
using Calnoren.Common.Wcf;
using Calnoren.Service.Application;
using Calnoren.Service.Configuration;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>Builds the management channel as ServiceApp.Start does, on an emptied test registry key
    /// (App.config's RegistryRoot), and tears it down as ServiceApp.Stop does.</summary>
    internal static class TestChannel
    {
        public static ManagementChannelImpl Create()
        {
            Registry.LocalMachine.DeleteSubKeyTree(RegistryKeys.DirectorySubscriberFull, false);
            return new ManagementChannelImpl(new ChannelEventsBehavior());
        }

        public static Task Close(ManagementChannelImpl channel) => channel.DisposeAsync().AsTask();
    }
}
