/*
 * Declares the service's interfaces for discovery settings, diagnostics, logger setup and install
 * info, with implementations that do their work in their constructors. DiagnosticsService
 * initializes error reporting when built and disposes it when disposed. LoggerConfiguration writes
 * the product name and version into NLog's global diagnostics context. InstallInfoService records
 * the first-run time once in the root data container and reads it back on each access.
 */
using System;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;
using Foundation.Vpn.ServiceDiscovery;
using NLog;

namespace Calnoren.Service.Common
{
    public interface ISdConfigService
    {
        GprSettingsData GetDefaultGprSettings();

        Task<GprSettingsData> QueryGprSettings();

        Task<TrackingSettings> QueryTrackingSettings();
    }

    public interface IServiceDiagnostics
    {
    }

    public interface IDiagnosticsService : IServiceDiagnostics
    {
    }

    /// <summary>Starts error reporting when it is created and stops it when disposed.</summary>
    internal sealed class DiagnosticsService : IDiagnosticsService, IDisposable
    {
        private readonly global::ServiceApp.ErrorReportingServiceControls _errorReporting;

        public DiagnosticsService(global::ServiceApp.ErrorReportingServiceControls errorReporting)
        {
            _errorReporting = errorReporting ?? throw new ArgumentNullException(nameof(errorReporting));
            _errorReporting.Initialize();
        }

        public void Dispose() => _errorReporting.Dispose();
    }

    public interface ILoggerConfiguration
    {
    }

    /// <summary>Puts the product's name and version into the log context, so log layouts can name them.</summary>
    public sealed class LoggerConfiguration : ILoggerConfiguration
    {
        public LoggerConfiguration(IProductInstance product)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            GlobalDiagnosticsContext.Set("ProductName", product.DisplayName);
            // A null Version is stored as a null value instead of throwing.
            GlobalDiagnosticsContext.Set("ProductVersion", product.Version?.ToString());
        }
    }

    public interface IInstallInfoService
    {
        DateTime InstallationTime { get; }
    }

    /// <summary>The installation time is the first start's time (UTC), kept in the root data container.</summary>
    public sealed class InstallInfoService : IInstallInfoService
    {
        private readonly IValuable<long> _installationTime;

        public InstallInfoService([Container("/")] IDataContainer container)
        {
            if (container == null) throw new ArgumentNullException(nameof(container));
            // Zero is the marker for "not yet recorded"; it is the default when the value does not
            // exist yet.
            _installationTime = container.CreateValuable("InstallationTime", 0L);
            // Only a start that finds zero writes the current UTC ticks; later starts keep that
            // value, so InstallationTime stays fixed across restarts.
            if (_installationTime.Value == 0L) _installationTime.Value = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Ticks are read back as UTC, matching the UtcNow ticks written in the constructor.
        /// </summary>
        public DateTime InstallationTime => new DateTime(_installationTime.Value, DateTimeKind.Utc);
    }
}
