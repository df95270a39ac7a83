// Stand-in for the maker's SDK runtime facts (Foundation.Common.Runtime, Foundation.Common.Security): browser version
// and machine GUID read from the registry where the system keeps them.
using System;
using Microsoft.Win32;

namespace Foundation.Common.Runtime
{
    public static class BrowserVersion
    {
        /// <summary>The installed Internet Explorer's version; 0.0 where there is none.</summary>
        public static Version InternetExplorer
        {
            get
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                    {
                        var text = (key?.GetValue("svcVersion") ?? key?.GetValue("Version")) as string;
                        return Version.TryParse(text, out var version) ? version : new Version(0, 0);
                    }
                }
                catch (Exception)
                {
                    return new Version(0, 0);
                }
            }
        }
    }
}

namespace Foundation.Common.Security
{
    public static class MachineGuid
    {
        /// <summary>The system's machine GUID; throws when the system keeps none.</summary>
        public static Guid Value
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var text = key?.GetValue("MachineGuid") as string
                        ?? throw new InvalidOperationException("The machine GUID is not available");
                    return Guid.Parse(text);
                }
            }
        }
    }
}
