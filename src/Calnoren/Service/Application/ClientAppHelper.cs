using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Calnoren.Service.Application
{
    /// <summary>
    /// Starts the UI client: the executable that the appSettings setting "ClientAppPath" names.
    /// </summary>
    internal static class ClientAppHelper
    {
        public const string ClientAppPathSetting = "ClientAppPath";

        public static Task StartClientApp()
        {
            return Task.Run(() => Start(new string[0]));
        }

        /// <summary>Starts the client with the given arguments (the service runs in the user's session here).</summary>
        public static void StartInUserSession(string[] args)
        {
            Start(args ?? new string[0]);
        }

        private static void Start(string[] args)
        {
            var path = ConfigurationManager.AppSettings[ClientAppPathSetting];
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("No client application is configured (" + ClientAppPathSetting + ").");
            }

            var startInfo = new ProcessStartInfo(path, string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false
            };
            using (Process.Start(startInfo))
            {
            }
        }

        private static string Quote(string arg) =>
            arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
    }
}
