/*
 * Event data types and exceptions for downloads, app resume, network changes and the page bridge.
 * Each type carries values fixed at construction, so handlers can't alter them.
 */
namespace GalreBex
{
    public class DownloadPercentageEventArgs : EventArgs
    {
        /// <summary>
        /// The bites added since the last report; negative when a failed download gives its share back.
        /// </summary>
        public long NewBites { get; }

        /// <summary>
        /// Takes the two running totals rather than the increment, and computes their difference
        /// once here.
        /// </summary>
        public DownloadPercentageEventArgs(long previousTotal, long newTotal)
        {
            // Example: totals 300 then 1000 give 700. A failed download reported from 400 back to
            // 0 gives -400.
            NewBites = newTotal - previousTotal;
        }
    }

    public class DownloadStatusEventArgs : EventArgs
    {
        public FileDownloadStatus Previous { get; }
        public FileDownloadStatus Current { get; }

        public DownloadStatusEventArgs(FileDownloadStatus previous, FileDownloadStatus current)
        {
            Previous = previous;
            Current = current;
        }
    }

    public class DownloadBarEventArgs : EventArgs
    {
        public ProgressNotifier Notifier { get; }

        public DownloadBarEventArgs(ProgressNotifier notifier) { Notifier = notifier; }
    }

    public class CurrentWorkTextEventArgs : EventArgs
    {
        public string NewWorkText { get; }

        public CurrentWorkTextEventArgs(string newWorkText) { NewWorkText = newWorkText; }
    }

    /// <summary>
    /// Carries two flags for resume handlers. Both are read-only once built.
    /// </summary>
    public class AppResumeEventArgs : EventArgs
    {
        public bool Initializing { get; }
        public bool SuppressSleepResume { get; }

        public AppResumeEventArgs(bool initializing, bool suppressSleepResume)
        {
            Initializing = initializing;
            SuppressSleepResume = suppressSleepResume;
        }
    }

    public class NetworkChangedEventArgs : EventArgs
    {
        /// <summary>
        /// True when the change can alter what may be downloaded (connected, disconnected, metered or not).
        /// </summary>
        public bool ShouldInterruptDownloads { get; }

        public NetworkChangedEventArgs(bool shouldInterruptDownloads) { ShouldInterruptDownloads = shouldInterruptDownloads; }
    }

    /// <summary>
    /// Plain exception types: only the message is set, with no inner exception.
    /// </summary>
    public class DownloadException : Exception
    {
        public DownloadException(string message) : base(message) { }
    }

    public class JSDeprecatedException : JSException
    {
        /// <summary>
        /// The message names the method, so method open gives "open is deprecated.".
        /// </summary>
        public JSDeprecatedException(string method) : base($"{method} is deprecated.") { }
    }

    public class MalformedURIException : Exception
    {
        public MalformedURIException(string message) : base(message) { }
    }
}
