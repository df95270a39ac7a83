using Calnoren.Service.Configuration;
using Foundation.Common.Data;

namespace Calnoren.Service.DataPath.Diagnostics
{
    /// <summary>Switches kept as values of the service's root registry key, read on each access.</summary>
    public static class Registry
    {
        public static readonly Switch VpnDiagnostics = new Switch("VpnDiagnostics");

        public sealed class Switch
        {
            private readonly string _name;

            public Switch(string name)
            {
                _name = name;
            }

            public bool IsEnabled => new RegistryDataContainer(RegistryKeys.DirectorySubscriberFull).Read(_name, false);
        }
    }
}
