// Stand-in for the phone's UI thread: one thread that runs posted work in order, as Android's main looper does.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Stubs.Device
{
    public sealed class UiThread : IDispatcher, IDispatcherProvider
    {
        public static readonly UiThread Instance = new UiThread();
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        /// <summary>Raised on the UI thread after posted work ran and nothing else is waiting.</summary>
        public event Action Idle;

        UiThread()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                // An exception thrown by posted work is written to standard error and the loop
                // goes on to the next item, unlike Android, where an exception left uncaught on
                // the main thread ends the app.
                try { action(); }
                catch (Exception ex) { Console.Error.WriteLine($"[main thread] {ex}"); }
                if (queue.Count == 0)
                    Idle?.Invoke();
            }
        }

        public bool IsDispatchRequired => Thread.CurrentThread != thread;
        public bool Dispatch(Action action) { queue.Add(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }
        public IDispatcherTimer CreateTimer() => new Timer(this);
        public IDispatcher GetForCurrentThread() => this;

        /// <summary>Runs the function on the UI thread and waits for its task.</summary>
        public Task<T> Run<T>(Func<Task<T>> func)
        {
            var done = new TaskCompletionSource<T>();
            Dispatch(async () => { try { done.SetResult(await func()); } catch (Exception ex) { done.SetException(ex); } });
            return done.Task;
        }

        public Task Run(Action action) => Run<bool>(() => { action(); return Task.FromResult(true); });

        sealed class Context : SynchronizationContext
        {
            readonly UiThread ui;
            public Context(UiThread ui) { this.ui = ui; }
            public override void Post(SendOrPostCallback d, object state) => ui.Dispatch(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (!ui.IsDispatchRequired) d(state); else ui.Run(() => d(state)).Wait();
            }
        }

        sealed class Timer : IDispatcherTimer
        {
            readonly UiThread ui;
            System.Threading.Timer timer;
            public Timer(UiThread ui) { this.ui = ui; }
            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => timer != null;
            public event EventHandler Tick;
            public void Start()
            {
                timer ??= new System.Threading.Timer(_ => ui.Dispatch(() =>
                {
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }
            public void Stop() { timer?.Dispose(); timer = null; }
        }
    }
}
