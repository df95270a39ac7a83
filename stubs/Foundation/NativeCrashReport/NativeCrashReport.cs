// Stand-in for the maker's crash reporting (Foundation.NativeCrashReport) and its backend: reports are not uploaded;
// the backend keeps each one in a list that a test can read (CrashReportBackend.Sent).
using System;
using System.Collections.Generic;
using System.Threading;
using Foundation.Common.Diagnostics;
using Foundation.Vpn.Sdk;

namespace Foundation.NativeCrashReport
{
    public static class CrashReportBackend
    {
        private static readonly List<ExceptionInfo> _sent = new List<ExceptionInfo>();

        public static IReadOnlyList<ExceptionInfo> Sent
        {
            get { lock (_sent) return _sent.ToArray(); }
        }

        public static void Send(ExceptionInfo report)
        {
            lock (_sent) _sent.Add(report ?? throw new ArgumentNullException(nameof(report)));
        }

        public static void Clear()
        {
            lock (_sent) _sent.Clear();
        }
    }

    public interface INativeCrashMonitor
    {
        bool IsRunning { get; }

        void Start();
    }

    /// <summary>Reports a crash of the process (an unhandled exception) to the crash backend once started.</summary>
    public sealed class NativeCrashMonitor : INativeCrashMonitor, IDisposable
    {
        private int _running;

        public bool IsRunning => _running == 1;

        public void Start()
        {
            if (Interlocked.Exchange(ref _running, 1) == 0) AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _running, 0) == 1) AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.IsTerminating && e.ExceptionObject is Exception exception) CrashReportBackend.Send(new ExceptionInfo(exception));
        }
    }

    public sealed class NativeCrashReportModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            registrar.RegisterSingleton<INativeCrashMonitor, NativeCrashMonitor>();
        }
    }
}
