/*
 * Runs work through a platform background service that the static constructor fetches once from
 * DependencyService. With no registered service, the action runs directly on the caller's thread.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace GalreBex
{
    public static class BackgroundTask
    {
        static IBackgroundTaskService Service;

        static BackgroundTask()
        {
            Service = DependencyService.Get<IBackgroundTaskService>();
        }

        // Run a non-blocking task
        public static void Run(Action action)
        {
            if (Service != null)
                Service.Run(action);
            else
                action.Invoke();
        }

        public static void Run(Func<Task> action)
        {
            // In the fallback, the returned task is started but not awaited, so Run can return
            // while it is still running.
            if (Service != null)
                Service.Run(() => { return action.Invoke(); });
            else
                action.Invoke();
        }
    }
}
