/*
 * Controls screen sleep, fullscreen and orientation for the activity that was current when the
 * service was created. Every change is posted to the main thread as a window flag or a
 * RequestedOrientation value. The read properties check the window flags directly, so a read made
 * right after a change can still show the old state until the posted call runs.
 */
using Android.App;
using Android.Views;
using GalreBex;
namespace PriviNix
{
    public class ScreenServiceImplementation : IScreenService
    {
        /// <summary>
        /// Captured once at construction; if the activity is replaced later, the service keeps
        /// acting on the old one.
        /// </summary>
        private Activity Context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        /// <summary>
        /// Starts from the app-wide setting, not from the activity's current orientation. The
        /// getter returns the last value set even before the main thread applies it.
        /// </summary>
        private OrientationLock _OrientationLock = AppSettings.OrientationLock;

        /// <summary>
        /// True unless KeepScreenOn is set on the window.
        /// </summary>
        public bool IsSleepAllowed => (Context.Window.Attributes.Flags & WindowManagerFlags.KeepScreenOn) != WindowManagerFlags.KeepScreenOn;

        public bool IsFullScreen => (Context.Window.Attributes.Flags & WindowManagerFlags.Fullscreen) == WindowManagerFlags.Fullscreen;

        public OrientationLock OrientationLock
        {
            get { return _OrientationLock; }
            set
            {
                _OrientationLock = value;
                Device.BeginInvokeOnMainThread(() =>
                {
                    Context.RequestedOrientation = value.ToNative();
                });
            }
        }

        public void PreventSleep()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Context.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            });
        }

        public void AllowSleep()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Context.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
            });
        }

        public void EnterFullScreen()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Context.Window.AddFlags(WindowManagerFlags.Fullscreen);
            });
        }

        public void ExitFullScreen()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Context.Window.ClearFlags(WindowManagerFlags.Fullscreen);
            });
        }
    }
}
