/*
 * Runs queued actions inside an Android started service. Run adds an action to a static queue and
 * starts the service only when none is marked as started. OnStartCommand then drains the queue,
 * logging and skipping any action that throws. After that it clears the started mark and stops
 * itself.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using GalreBex;

namespace PriviNix
{
    [global::Android.App.Service]
    public class BackgroundTaskService : Service, IBackgroundTaskService
    {
        public void Run(System.Action action)
        {
            ActionQueue.Enqueue(action);

            if (Current == null)
            {
                var service = new Intent(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity, typeof(BackgroundTaskService));
                Current = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.StartService(service);
            }
        }

        /// <summary>
        /// The returned task is not awaited, so the queue moves on as soon as the delegate returns.
        /// An exception raised after the task's first await is not caught by the drain loop.
        /// </summary>
        public void Run(System.Func<System.Threading.Tasks.Task> action)
        {
            Run(() =>
            {
                action.Invoke();
            });
        }

        private static Queue<System.Action> ActionQueue = new Queue<System.Action>();

        /// <summary>
        /// Holds the component returned by StartService. A non-null value means a start is pending
        /// or the queue is being drained, so Run does not start the service a second time.
        /// </summary>
        private static ComponentName Current { get; set; }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            while (ActionQueue.TryDequeue(out System.Action action))
            {
                try
                {
                    action();
                }
                catch (System.Exception ex)
                {
                    Logger.Error(ex, "Error in Android Background Service!!!");
                }
            }
            // Cleared after draining so that the next Run starts the service again.
            Current = null;

            StopSelf();
            return StartCommandResult.Sticky;
        }
    }
}
