namespace DEOGKICDPLMNPPAIJHHGFDAMIABGBBJFPKNK {
    using System.Diagnostics;
    using System.Linq;
    using NLog;

    /// <summary>Logging set-up that Program.Main runs before anything else (NLog, configured by NLog.config).</summary>
    internal static class Logging {
        /// <summary>Registers the NLog extensions (targets, layout renderers) that this assembly declares.</summary>
        public static void RegisterCustomWrappers() {
            LogManager.Setup().SetupExtensions(extensions => extensions.RegisterAssembly(typeof(Logging).Assembly));
        }

        /// <summary>Routes System.Diagnostics tracing (network and WCF diagnostics) into NLog, at the given level if one is given.</summary>
        public static void ConfigureNetDiagnosticLogging(SourceLevels? level) {
            if (!Trace.Listeners.OfType<NLogTraceListener>().Any()) {
                Trace.Listeners.Add(new NLogTraceListener { Name = "NLog" });
            }
            if (level.HasValue) {
                foreach (var name in new[] { "System.Net", "System.Net.Sockets", "System.ServiceModel" }) {
                    var source = new TraceSource(name) { Switch = { Level = level.Value } };
                    if (!source.Listeners.OfType<NLogTraceListener>().Any()) {
                        source.Listeners.Add(new NLogTraceListener { Name = "NLog" });
                    }
                }
            }
        }

        /// <summary>Turns on the given level and every level above it for every configured rule.</summary>
        public static void EnableLevelForAllRules(LogLevel level) {
            var configuration = LogManager.Configuration;
            if (configuration == null) {
                return;
            }
            foreach (var rule in configuration.LoggingRules) {
                rule.EnableLoggingForLevels(level, LogLevel.Fatal);
            }
            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// The product encrypts its log with a key this platform does not have; the log stays in plain
        /// text here, and the log says so.
        /// </summary>
        public static void EnableEncryption() {
            GlobalDiagnosticsContext.Set("LogEncryption", "unavailable");
            LogManager.GetCurrentClassLogger().Info("Log encryption is not available on this platform; the log is written in plain text.");
        }
    }
}
