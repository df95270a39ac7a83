/*
 * Runs one ServiceCore.ServiceApp either as an interactive console process or under the Windows
 * service control manager, driving it through Bootstrap, Start and Stop in both cases. Main first
 * sets up logging, then scans the arguments for a console switch. In console mode Main awaits the
 * app's Exited task itself and turns Ctrl+C into a stop request. Otherwise WindowsService maps
 * service control callbacks onto calls on the app. Both paths share the static logger and the
 * 10-second StopTimeout.
 */
namespace DEOGKICDPLMNPPAIJHHGFDAMIABGBBJFPKNK {
    using Foundation.Common.Debugging;
    using Foundation.Common.Diagnostics;
    using Foundation.Extensions;
    using NLog;
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.ServiceProcess;
    using System.Threading.Tasks;

    internal static class Program {
        private static readonly ILogger Logger;
        /// <summary>
        /// Stop deadline shared by the Ctrl+C handler, OnStop, OnShutdown and the extra-time
        /// request in OnStop, so changing it changes all four.
        /// </summary>
        private static readonly TimeSpan StopTimeout;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static Program() {
            KAMMKGDFPEKDGJOAIPMAODLCCDHFLNIJGEOJ.INCOHFKBFJJCCCJDAHALGLACNPNFBIDJCIDJ.EIPKPIACGKODADBAJADKAGAFENDGMFFOHGLD();
            Logger = LogManager.GetCurrentClassLogger();
            StopTimeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// The quirk is looked up again on every read and not cached, so Main may query it twice
        /// and could in principle see two different values.
        /// </summary>
        private static bool ForceDebug {
            [MethodImpl(MethodImplOptions.NoInlining)] get {
                return Quirks.Instance.Get<bool>(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(5594)).Value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task Main(string[] args) {
            ILDOPOHJAHEBEHKHFGMKHMBOFBMKNALMBCPN.BEENIBBJLCDOLFBEHOLILJNBAFFFHBBAGGPB();
            Logging.RegisterCustomWrappers();
            GlobalDiagnosticsContext.Set(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(5278), typeof(Program).Assembly.GetProductName());

            var diagnosticsSection = ConfigurationManager.GetSection(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11842)) as ConfigurationSection;
            // .NET diagnostic tracing is configured only when the section exists and is present in
            // the configuration file. When ForceDebug is set it is forced to Verbose; otherwise
            // null is passed and no level is given.
            if (diagnosticsSection != null && diagnosticsSection.ElementInformation.IsPresent) {
                Logging.ConfigureNetDiagnosticLogging(ForceDebug ? SourceLevels.Verbose : (SourceLevels?) null);
            }

            // The two branches are exclusive: debug runs get trace level on every rule but no log
            // encryption, and normal runs get encryption with the configured levels.
            if (ForceDebug) {
                Logging.EnableLevelForAllRules(LogLevel.Trace);
            } else {
                Logging.EnableEncryption();
            }

            // Logs the arguments joined by a separator, or a fixed text when there are none.
            Logger.Trace(CultureInfo.InvariantCulture, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11882), args != null && args.Length > 0 ? string.Join(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11952), args) : OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11938));

            bool runAsConsole = false;
            // Each argument is upper-cased with the invariant culture, so the match does not
            // depend on the machine's culture. Any one of the four switches selects console mode,
            // and all other arguments are ignored.
            foreach (string arg in args) {
                string option = arg.ToUpperInvariant();
                if (option == OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11962)
                    || option == OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11970)
                    || option == OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11980)
                    || option == OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11994)) {
                    runAsConsole = true;
                }
            }

            // The same instance serves both paths; only the code that drives it differs.
            var application = new ServiceCore.ServiceApp();

            if (runAsConsole) {
                Console.WriteLine(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12010));
                Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12060));
                application.Bootstrap();
                await application.Start();
                // The handler is attached only after Start completes, so a Ctrl+C during startup
                // still gets the default console behaviour and ends the process.
                Console.CancelKeyPress += OnCancelKeyPress;
                try {
                    // Blocks until the app reports that it has exited. A TimeoutException from
                    // this task is logged as a warning and treated as an exit, so the shutdown
                    // messages still run.
                    await application.Exited;
                } catch (System.TimeoutException) {
                    Logger.Warn(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12098));
                }
                // The handler is detached before waiting for a key, so a later Ctrl+C ends the
                // process in the normal way.
                Console.CancelKeyPress -= OnCancelKeyPress;
                Logger.Info(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12152));
                Console.WriteLine(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12192));
                Console.ReadKey();
            } else {
                Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12228));
                // Run blocks until the service control manager has stopped the service, so the
                // trace below marks the end of the service's lifetime.
                ServiceBase.Run(new ServiceBase[] { new WindowsService(application) });
                Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12266));
            }

            // Setting Cancel keeps the process alive so Stop can finish within StopTimeout. Every
            // exception is swallowed because an exception escaping an async void method is
            // rethrown outside any caller and would end the process.
            async void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e) {
                e.Cancel = true;
                Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12892));
                try {
                    await application.Stop(StopTimeout);
                } catch { }
            }
        }

        /// <summary>
        /// Adapter that forwards service control manager callbacks to the app. The start and stop
        /// callbacks block until the matching async call completes.
        /// </summary>
        private sealed class WindowsService : ServiceBase {
            private readonly ServiceCore.ServiceApp application;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public WindowsService(ServiceCore.ServiceApp application) {
                KAMMKGDFPEKDGJOAIPMAODLCCDHFLNIJGEOJ.INCOHFKBFJJCCCJDAHALGLACNPNFBIDJCIDJ.EIPKPIACGKODADBAJADKAGAFENDGMFFOHGLD();
                this.application = PNGGACGHMLCJJDCEILGAOMAIKCLOLCBLHDFF.JAHMFCBCGAMDLCNANBNMKCPFBGBNFHNKEJLI.LHPGIMFIOKCHCNMICGNGMBJGLFNAGINEJFIG<ServiceCore.ServiceApp>(application, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11534));
                // These flags make the service control manager deliver shutdown, power and session
                // notifications; without them OnShutdown, OnPowerEvent and OnSessionChange would
                // never be called.
                CanShutdown = true;
                CanHandlePowerEvent = true;
                CanHandleSessionChangeEvent = true;
            }

            private ServiceCore.ServiceApp Application {
                [MethodImpl(MethodImplOptions.NoInlining)] get {
                    return application;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            protected override void OnStart(string[] args) {
                Application.Bootstrap();
                StartApplicationAsync().GetAwaiter().GetResult();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) {
                return Application.HandlePowerEvent(powerStatus);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            protected override void OnSessionChange(SessionChangeDescription changeDescription) {
                Logger.Trace(CultureInfo.InvariantCulture, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11560), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11610), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11644), changeDescription.Reason, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11660), changeDescription.SessionId);
                // Every session change is logged with its reason and session id, but only a logon
                // is forwarded to the app.
                if (changeDescription.Reason == SessionChangeReason.SessionLogon) {
                    Application.HandleSessionLogon();
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            protected override void OnCustomCommand(int command) {
                Logger.Trace(CultureInfo.InvariantCulture, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(270), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11682), command);
                base.OnCustomCommand(command);
                // Only codes 128 to 255, the range Windows leaves for custom service commands,
                // reach the app. For example, 130 is forwarded, while 127 is only logged.
                if (command >= 0x80 && command <= 0xFF) {
                    Application.HandleExternalCommand(command);
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            protected override void OnStop() {
                Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11716), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11758));
                // Asks the service control manager for as long as the stop timeout (10 seconds, so
                // 10000 ms) before the stop call below starts waiting, so the wait is not cut
                // short as a hung service. Mono's service host does not implement it; the stop
                // goes on there without the extra time.
                try {
                    RequestAdditionalTime((int) StopTimeout.TotalMilliseconds);
                } catch (NotImplementedException ex) {
                    Logger.Warn(ex, "The service host cannot grant additional time for the stop.");
                }
                // Waits for the stop to finish; StopApplicationAsync logs timeouts and failures
                // instead of throwing, so OnStop always returns.
                StopApplicationAsync().GetAwaiter().GetResult();
                Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11774), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11758));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            protected override void OnShutdown() {
                Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11716), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11818));
                StopApplicationAsync().GetAwaiter().GetResult();
                Logger.Trace(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11774), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(11818));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private async ValueTask StartApplicationAsync() {
                try {
                    await Application.Start();
                } catch (Exception ex) {
                    Logger.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12794));
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private async ValueTask StopApplicationAsync() {
                try {
                    await Application.Stop(StopTimeout);
                } catch (System.TimeoutException) {
                    Logger.Warn(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12098));
                } catch (Exception ex) {
                    Logger.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(12844));
                }
            }
        }
    }
}
