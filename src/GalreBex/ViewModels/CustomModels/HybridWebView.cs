/*
 * Defines the web view that page content is shown in, plus the interface its platform handler
 * uses. The view tracks loading with a task completion source: a Source change reopens it and
 * IsLoading = false closes it. It owns at most one MimetraAPI, forwards script requests to the
 * handler by event, and raises ScrolledToBottom from the handler's scroll reports.
 */
using GalreBex;

namespace LordeBex.ViewModels.CustomModels
{
    /// <summary>
    /// What the platform handler sees of the app's web view.
    /// </summary>
    public interface IHybridWebView : IView
    {
        Color BackgroundColor { get; }
        /// <summary>
        /// new hides IView's members of the same name.
        /// </summary>
        new double Width { get; }
        new double Height { get; }
        WebViewSource Source { get; }

        event EventHandler<SourceChangedEventArgs> SourceChanged;
        event EventHandler<EvaluateJavaScriptAsyncRequest> RequestEvaluateJavaScript;

        void EvaluateJavaScriptAsync(EvaluateJavaScriptAsyncRequest request);
        void RegisterAPI(MimetraAPI api);
        void Cleanup();
        void NotifyScrolled(double contentHeight, double width, double offsetY, double offsetX);
    }

    public class SourceChangedEventArgs : EventArgs
    {
        public SourceChangedEventArgs(WebViewSource source)
        {
            Source = source;
        }

        public WebViewSource Source { get; }
    }

    /// <summary>
    /// The app's web view: its handler loads Source and talks to the page through the MimetraAPI it
    /// registers here. LoadTask completes when the page last asked for has finished loading.
    /// </summary>
    public class HybridWebView : View, IHybridWebView
    {
        WebViewSource source;
        /// <summary>
        /// Starts complete, so awaiting LoadTask before any load returns at once.
        /// </summary>
        TaskCompletionSource loading = Loaded();

        public event EventHandler<SourceChangedEventArgs> SourceChanged;
        public event EventHandler<EvaluateJavaScriptAsyncRequest> RequestEvaluateJavaScript;
        public event EventHandler<ScrolledEventArgs> ScrolledToBottom;

        public HybridWebView()
        {
            // The handler paints BackgroundColor on connect, so it must not be null.
            BackgroundColor = Colors.Transparent;
        }

        public WebViewSource Source
        {
            get => source;
            set
            {
                source = value;
                // Loading is marked only while a handler is attached; without one, LoadTask stays
                // complete.
                if (Handler != null)
                {
                    IsLoading = true;
                }
                SourceChanged?.Invoke(this, new SourceChangedEventArgs(value));
            }
        }

        /// <summary>
        /// The address of what is shown.
        /// </summary>
        public string Uri { get; set; }

        public bool Bounces { get; set; } = true;

        public Tile DisplayedTile { get; set; }

        public MimetraAPI API { get; private set; }

        public Task LoadTask => loading.Task;

        public bool IsLoading
        {
            get => !loading.Task.IsCompleted;
            set
            {
                // Setting true while already loading keeps the same source, so everyone awaiting
                // LoadTask sees the later page finish. A new source is made only after the last
                // one completed, and its continuations run asynchronously, so completing it
                // doesn't run awaiters inline.
                if (!value)
                {
                    loading.TrySetResult();
                }
                else if (!IsLoading)
                {
                    loading = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
        }

        public void EvaluateJavaScriptAsync(EvaluateJavaScriptAsyncRequest request)
        {
            RequestEvaluateJavaScript?.Invoke(this, request);
        }

        public void RegisterAPI(MimetraAPI api)
        {
            // The previous bridge is disposed, releasing the objects it kept, before the new one
            // takes its place.
            API?.Dispose();
            API = api;
        }

        public void Cleanup()
        {
            API?.Dispose();
            API = null;
            // Drops every subscriber. Completing the load next releases anyone still awaiting
            // LoadTask.
            RequestEvaluateJavaScript = null;
            IsLoading = false;
        }

        public void NotifyScrolled(double contentHeight, double width, double offsetY, double offsetX)
        {
            // For example, with Height 800, offsetY 1200 and contentHeight 2000, 2000 >= 2000
            // raises the event; offsetY 1100 doesn't.
            if (offsetY + Height >= contentHeight)
            {
                ScrolledToBottom?.Invoke(this, new ScrolledEventArgs(offsetX, offsetY));
            }
        }

        static TaskCompletionSource Loaded()
        {
            var done = new TaskCompletionSource();
            done.SetResult();
            return done;
        }
    }
}

namespace GalreBex
{
    /// <summary>
    /// Implemented by types that hold a HybridWebView, so callers can reach the view without
    /// knowing the type.
    /// </summary>
    public interface IHybridWebViewContainer
    {
        LordeBex.ViewModels.CustomModels.HybridWebView WebView { get; }
    }
}
