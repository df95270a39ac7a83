/*
 * Registers the tracking and diagnostics services, and holds start-up steps that check for
 * updates, start native crash monitoring and replay installer events. The update check is started
 * without being awaited. Installer events are read from disk, passed one by one to
 * TrackInstallerEvent, and then removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Events;
using Foundation.Common.Threading;
using Foundation.NativeCrashReport;
using Foundation.Update;
using Foundation.Vpn;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Analytics.ConnectionAnalytics;
using Foundation.Vpn.ServiceDiscovery;
using Calnoren.Service.Common;
using DEOGKICDPLMNPPAIJHHGFDAMIABGBBJFPKNK;

namespace Calnoren.Service.Application
{
  public partial class ManagementChannelImpl
  {
    /// <summary>
    /// NoInlining keeps each of these methods as its own frame in stack traces.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RegisterTrackingServices(IServiceRegistrar registrar)
    {
      registrar.RegisterSingleton<IEventBus, EventBus>();
      registrar.RegisterSingleton<InMemorySdSettingsDiscoverer>();
      // Both discoverer interfaces resolve, through the factory, to the single
      // InMemorySdSettingsDiscoverer singleton. Settings written to it are seen through either
      // interface.
      registrar.RegisterSingleton<IGprSettingsDiscoverer>(r => r.GetInstance<InMemorySdSettingsDiscoverer>());
      registrar.RegisterSingleton<ITrackingSettingsDiscoverer>(r => r.GetInstance<InMemorySdSettingsDiscoverer>());
      registrar.RegisterSingleton<ISdConfigService, SdConfigService>();
      registrar.RegisterSingleton<ConnectionAnalyticsParametersBase, global::ServiceApp.ConnectionAnalyticsParameters>();
      registrar.RegisterSingleton<IInstallInfoService, InstallInfoService>();
      registrar.RegisterSingleton<ILoggerConfiguration, LoggerConfiguration>();
      registrar.RegisterSingleton<IExtProcConfiguration, ExtProcConfiguration>();
    }

    /// <summary>Error storage starts here, before any service is created; the diagnostics service then starts reporting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RegisterDiagnosticsServices(IServiceRegistrar registrar)
    {
      global::ServiceApp.ErrorReportingServiceControls.SetupEarlyErrorStorage();
      new global::ServiceApp.DiagnosticsServiceModule().Register(registrar);
      registrar.RegisterSingleton<IDiagnosticsService, DiagnosticsService>();
    }

    /// <summary>Asks the update server once; a failure is not observed here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunUpdate(IServiceRegistry serviceRegistry)
    {
      // The returned task is not awaited, so RunUpdate returns as soon as the check has started.
      serviceRegistry.GetInstance<IUpdateService>().CheckForUpdatesAsync().IgnoreFault();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartNativeCrashMonitoring(IServiceRegistry serviceRegistry)
    {
      serviceRegistry.GetInstance<INativeCrashMonitor>().Start();
    }

    /// <summary>
    /// The installer leaves each event as a JSON file in the folder that the "InstallerEventsPath" setting names
    /// (default: InstallerEvents beside the executable). Each file is tracked once and then deleted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task TrackInstallerEventsAsync()
    {
      // Moves the rest of the method off the caller's context, so the directory scan and file
      // reads do not hold it up.
      await ContextEx.SwitchToThreadPool(false);
      var directory = System.Configuration.ConfigurationManager.AppSettings["InstallerEventsPath"];
      if (string.IsNullOrEmpty(directory))
      {
        // Example: with a base directory C:\App\, events are read from C:\App\InstallerEvents.
        directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallerEvents");
      }
      if (!Directory.Exists(directory))
      {
        // A missing folder means there are no events, and nothing is logged.
        return;
      }
      // Sorted by ordinal file name so events replay in a stable order; for example, 001.json
      // comes before 002.json, which comes before a.json.
      foreach (var file in Directory.GetFiles(directory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
      {
        try
        {
          // Each file is handled on its own: a read or tracking failure is logged, and the loop
          // moves on to deleting it.
          TrackInstallerEvent(File.ReadAllText(file));
        }
        catch (Exception ex)
        {
          Logger.Warn(ex, "Failed to track installer event {0}", file);
        }
        try
        {
          // Deleted even when tracking failed, so a file that could not be tracked is not retried
          // on a later run.
          File.Delete(file);
        }
        catch (Exception ex)
        {
          Logger.Warn(ex, "Failed to delete installer event {0}", file);
        }
      }
    }
  }
}
