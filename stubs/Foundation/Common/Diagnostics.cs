// Stand-in for the maker's SDK error handling (Foundation.Common.Diagnostics): exception handlers, previewers, the
// exception policy (reports go to the crash backend stand-in) and the transient store of app-error events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Tracking;
using Foundation.NativeCrashReport;

namespace Foundation.Common.Diagnostics
{
    public sealed class ExceptionInfo
    {
        public ExceptionInfo(Exception exception, string targetAssemblyVersion = null)
        {
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
            ExceptionType = exception.GetType().FullName;
            Message = exception.Message;
            StackTrace = exception.ToString();
            TargetAssemblyVersion = targetAssemblyVersion ?? string.Empty;
        }

        public Exception Exception { get; }

        public string ExceptionType { get; }

        public string Message { get; }

        public string StackTrace { get; }

        public string TargetAssemblyVersion { get; }

        public IAppErrorEvent CreateAppError()
        {
            var appError = Serialization.DataContract.Create<IAppErrorEvent>();
            appError.ExceptionType = ExceptionType;
            appError.Message = Message;
            appError.StackTrace = StackTrace;
            appError.TargetAssemblyVersion = TargetAssemblyVersion;
            return appError;
        }
    }

    public sealed class PreviewExceptionEventArgs : EventArgs
    {
        public PreviewExceptionEventArgs(Exception exception)
        {
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
        }

        public Exception Exception { get; }

        /// <summary>Set by a previewer: the exception is not reported.</summary>
        public bool Ignore { get; set; }

        /// <summary>Set by a previewer: the exception also goes straight to the crash backend.</summary>
        public bool IsCritical { get; set; }

        public string TargetAssemblyVersion { get; set; }
    }

    public interface IExceptionPreviewer
    {
        void PreviewException(PreviewExceptionEventArgs e);
    }

    /// <summary>Cancellations and thread aborts are the normal end of work, not errors.</summary>
    public sealed class ExceptionPreviewer : IExceptionPreviewer
    {
        public void PreviewException(PreviewExceptionEventArgs e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            if (e.Exception is OperationCanceledException || e.Exception is ThreadAbortException) e.Ignore = true;
        }
    }

    /// <summary>An out-of-memory exception may leave no room to track it, so it goes to the crash backend too.</summary>
    public sealed class OutOfMemoryExceptionPreviewerDecorator : IExceptionPreviewer
    {
        private readonly IExceptionPreviewer _inner;

        public OutOfMemoryExceptionPreviewerDecorator(IExceptionPreviewer inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public void PreviewException(PreviewExceptionEventArgs e)
        {
            _inner.PreviewException(e);
            if (e.Exception is OutOfMemoryException || e.Exception.TryUnwrapInnerException<OutOfMemoryException>(out _)) e.IsCritical = true;
        }
    }

    /// <summary>Records the version of the assembly that threw.</summary>
    public sealed class TargetAssemblyVersionPreviewerDecorator : IExceptionPreviewer
    {
        private readonly IExceptionPreviewer _inner;

        public TargetAssemblyVersionPreviewerDecorator(IExceptionPreviewer inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public void PreviewException(PreviewExceptionEventArgs e)
        {
            _inner.PreviewException(e);
            e.TargetAssemblyVersion = e.Exception.TargetSite?.Module.Assembly.GetName().Version?.ToString();
        }
    }

    public interface IServiceControls
    {
        void Initialize();
    }

    public static class ExceptionManager
    {
        private static readonly List<Action<ExceptionInfo>> Handlers = new List<Action<ExceptionInfo>>();

        public static event EventHandler<PreviewExceptionEventArgs> PreviewException;

        public static void AddExceptionHandler(Action<ExceptionInfo> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            lock (Handlers) Handlers.Add(handler);
        }

        public static void RemoveExceptionHandler(Action<ExceptionInfo> handler)
        {
            lock (Handlers) Handlers.Remove(handler);
        }

        /// <summary>Previews the exception and hands it to every handler; false when no handler took it.</summary>
        public static bool HandleException(Exception exception)
        {
            var args = new PreviewExceptionEventArgs(exception);
            PreviewException?.Invoke(null, args);
            if (args.Ignore) return true;
            var info = new ExceptionInfo(exception, args.TargetAssemblyVersion);
            if (args.IsCritical) CrashReportBackend.Send(info);
            Action<ExceptionInfo>[] handlers;
            lock (Handlers) handlers = Handlers.ToArray();
            foreach (var handler in handlers)
            {
                try
                {
                    handler(info);
                }
                catch (Exception)
                {
                }
            }
            return handlers.Length > 0 || args.IsCritical;
        }
    }

    public static class ExceptionPolicy
    {
        private static int _setup;

        /// <summary>Routes unhandled and unobserved exceptions to the exception manager.</summary>
        public static void Setup()
        {
            if (Interlocked.Exchange(ref _setup, 1) == 1) return;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        public static void Teardown()
        {
            if (Interlocked.Exchange(ref _setup, 0) == 0) return;
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        }

        public static void ReportException(Exception exception)
        {
            if (exception == null) throw new ArgumentNullException(nameof(exception));
            if (!ExceptionManager.HandleException(exception)) CrashReportBackend.Send(new ExceptionInfo(exception));
        }

        public static void ReportException(ExceptionInfo exception)
        {
            CrashReportBackend.Send(exception ?? throw new ArgumentNullException(nameof(exception)));
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception) ReportException(exception);
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            ReportException(e.Exception);
            e.SetObserved();
        }
    }

    /// <summary>Keeps events in this process until a reader takes them; a reader gets them once.</summary>
    public sealed class TransientStorage : IDisposable
    {
        private static readonly List<TrackMetadata> Stored = new List<TrackMetadata>();
        private bool _disposed;

        public TransientStorage()
        {
        }

        /// <summary>Takes every stored event out of the store and hands it to <paramref name="read"/>.</summary>
        public TransientStorage(Action<IEnumerable<TrackMetadata>> read)
        {
            if (read == null) throw new ArgumentNullException(nameof(read));
            TrackMetadata[] events;
            lock (Stored)
            {
                events = Stored.ToArray();
                Stored.Clear();
            }
            read(events);
        }

        public void Append(TrackMetadata e)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(TransientStorage));
            lock (Stored) Stored.Add(e ?? throw new ArgumentNullException(nameof(e)));
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}

namespace Foundation.Common.Tracking
{
    using Foundation.Common.Diagnostics;
    using Foundation.Common.Tracking.Declarative;

    [EventMetadata("app_error")]
    public interface IAppErrorEvent : IMetaEvent<IAppErrorEvent>
    {
        string ExceptionType { get; set; }

        string Message { get; set; }

        string StackTrace { get; set; }

        [PropertyMetadata("target_version")]
        string TargetAssemblyVersion { get; set; }
    }

    public static class WellKnownEvent
    {
        public static TrackMetadata BuildAppError(ExceptionInfo e)
            => TrackMetadata.Create(e?.CreateAppError() ?? throw new ArgumentNullException(nameof(e)));
    }
}
