/*
 * Reports application errors in two phases. Before the service is composed, the static
 * SetupEarlyErrorStorage puts errors into a static TransientStorage. Initialize then swaps that
 * handler for live tracking, replays the stored events in the background and forwards exception
 * previews. Events that still fail to track are appended back to the same static storage. Dispose
 * detaches the live handlers, tears down the exception policy and disposes the storage.
 */
using System;
using Foundation.Vpn.Sdk;
using Foundation.Common.Tracking;
using System.Threading.Tasks;
using Foundation.Common.Diagnostics;
using System.Collections.Generic;
using NLog;
using Calnoren.Common.Tracking;

namespace ServiceApp
{
    sealed class ErrorReportingServiceControls : IServiceControls, IDisposable
    {
        static readonly ILogger Log;
        static TransientStorage _storage;

        readonly IExceptionPreviewer _exceptionPreviewer;
        readonly IMetaEventTracker _metaEventTracker;
        readonly IEventTracker _eventTracker;

        public ErrorReportingServiceControls(IExceptionPreviewer exceptionPreviewer, IEventTracker eventTracker, IMetaEventTracker metaEventTracker)
        {
            _exceptionPreviewer = exceptionPreviewer ?? throw new ArgumentNullException(nameof(exceptionPreviewer));
            _metaEventTracker = metaEventTracker ?? throw new ArgumentNullException(nameof(metaEventTracker));
            _eventTracker = eventTracker ?? throw new ArgumentNullException(nameof(eventTracker));
        }

        IExceptionPreviewer ExceptionPreviewer => _exceptionPreviewer;
        IMetaEventTracker MetaEventTracker => _metaEventTracker;
        IEventTracker EventTracker => _eventTracker;

        /// <summary>
        /// Meant to run before Initialize, because the static _storage it creates is used later
        /// when replays fail.
        /// </summary>
        public static void SetupEarlyErrorStorage()
        {
            Foundation.Common.Diagnostics.ExceptionPolicy.Setup();

            try
            {
                // If creating the storage fails, the failure is swallowed and no early handler is
                // added.
                _storage = new TransientStorage();
                Foundation.Common.Diagnostics.ExceptionManager.AddExceptionHandler(StoreAppError);
            }
            catch
            {

            }
        }

        public void Initialize()
        {
            // The early handler is removed first, so that exceptions raised from here on are
            // tracked live instead of being stored.
            Foundation.Common.Diagnostics.ExceptionManager.RemoveExceptionHandler(StoreAppError);

            // The storage is given TrackStoredEvents as its callback for stored events and is
            // disposed when the using block ends. Task.Run means Initialize does not wait for the
            // replay.
            Task.Run(() => // do not block
            {
                using (new TransientStorage(TrackStoredEvents))
                {

                }
            });

            Foundation.Common.Diagnostics.ExceptionManager.AddExceptionHandler(OnException);
            Foundation.Common.Diagnostics.ExceptionManager.PreviewException += OnPreviewException;
        }

        void TrackStoredEvents(IEnumerable<TrackMetadata> events)
        {
            // Each event is tracked on its own, so a single failure does not stop the rest of the
            // replay.
            foreach (TrackMetadata e in events)
            {
                TrackStoredEvent(e);
            }
        }

        void TrackStoredEvent(TrackMetadata e)
        {
            try
            {
                EventTracker.Track(e.EventName, e.Properties);
            }
            catch (Exception ex)
            {
                Log.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(1152));
                // A failed event is put back into the static storage so that it is kept.
                _storage.Append(e);
            }
        }

        static void StoreAppError(ExceptionInfo e)
        {
            try
            {
                // This runs inside exception handling, so any failure to store is ignored and
                // never raised again.
                _storage.Append(WellKnownEvent.BuildAppError(e));
            }
            catch
            {

            }
        }

        void OnPreviewException(object sender, PreviewExceptionEventArgs e)
        {
            ExceptionPreviewer?.PreviewException(e);
        }

        void OnException(ExceptionInfo e)
        {
            _ = PNGGACGHMLCJJDCEILGAOMAIKCLOLCBLHDFF.JAHMFCBCGAMDLCNANBNMKCPFBGBNFHNKEJLI.LHPGIMFIOKCHCNMICGNGMBJGLFNAGINEJFIG(e, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(1208));

            try
            {
                // If tracking the error fails, the message and stack trace are logged and the
                // exception is passed to ExceptionPolicy.ReportException.
                MetaEventTracker.Track(e.CreateAppError());
            }
            catch(Exception ex)
            {
                Log.Error(ex, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(1220), e.Message, e.StackTrace);
                Foundation.Common.Diagnostics.ExceptionPolicy.ReportException(e);
            }
        }

        public void Dispose()
        {
            Foundation.Common.Diagnostics.ExceptionManager.RemoveExceptionHandler(OnException);
            Foundation.Common.Diagnostics.ExceptionManager.PreviewException -= OnPreviewException;

            Foundation.Common.Diagnostics.ExceptionPolicy.Teardown();
            // _storage is static and can be null if early setup never ran or failed.
            _storage?.Dispose();
        }

        static ErrorReportingServiceControls()
        {
            Log = LogManager.GetCurrentClassLogger();
        }
    }
}
