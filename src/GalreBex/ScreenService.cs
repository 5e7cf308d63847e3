/*
 * Maps between the shared OrientationLock enum and Android's ScreenOrientation, and exposes sleep
 * prevention, full screen and orientation lock through a platform IScreenService. The static
 * constructor runs Initialize on first use of ScreenService, which fetches the service and applies
 * the orientation lock saved in AppSettings.
 */
using Android.Content.Res;
using Android.Runtime;
using Microsoft.Maui.Controls;

namespace GalreBex
{
    public static class OrientationLockExtensions
    {
        /// <summary>
        /// Landscape and Portrait map to the user-controlled variants. Every other value, such as
        /// All, maps to FullUser, which allows all four rotations.
        /// </summary>
        public static Android.Content.PM.ScreenOrientation ToNative(this OrientationLock orientation)
        {
            switch (orientation)
            {
                case OrientationLock.Landscape:
                    return Android.Content.PM.ScreenOrientation.UserLandscape;
                case OrientationLock.Portrait:
                    return Android.Content.PM.ScreenOrientation.UserPortrait;
                default:
                    return Android.Content.PM.ScreenOrientation.FullUser;
            }
        }

        /// <summary>
        /// The fixed, reverse, sensor and user variants of each axis collapse to one value, and
        /// anything else becomes All. Round trip: Portrait becomes UserPortrait, which comes back
        /// as Portrait.
        /// </summary>
        public static OrientationLock ToCommon(this Android.Content.PM.ScreenOrientation current)
        {
            switch (current)
            {
                case Android.Content.PM.ScreenOrientation.Landscape:
                case Android.Content.PM.ScreenOrientation.ReverseLandscape:
                case Android.Content.PM.ScreenOrientation.SensorLandscape:
                case Android.Content.PM.ScreenOrientation.UserLandscape:
                    return OrientationLock.Landscape;
                case Android.Content.PM.ScreenOrientation.Portrait:
                case Android.Content.PM.ScreenOrientation.ReversePortrait:
                case Android.Content.PM.ScreenOrientation.SensorPortrait:
                case Android.Content.PM.ScreenOrientation.UserPortrait:
                    return OrientationLock.Portrait;
                default:
                    return OrientationLock.All;
            }
        }
    }

    public static class ScreenService
    {
        static IScreenService ServiceImplementation { get; set; }
        public static bool IsSleepAllowed { get { return ServiceImplementation.IsSleepAllowed; } }
        public static bool IsFullScreen { get { return ServiceImplementation.IsFullScreen; } }
        /// <summary>
        /// Reads and writes go straight to the platform service, which holds the orientation state.
        /// </summary>
        public static OrientationLock OrientationLock { get { return ServiceImplementation.OrientationLock; } set { ServiceImplementation.OrientationLock = value; } }
        #region Initialisers

        static ScreenService()
        {
            Initialize();
        }
        public static void Initialize()
        {
            // Because the static constructor has already run Initialize, an explicit call does
            // nothing more once a service was found. It retries the lookup only if
            // DependencyService returned null.
            if (ServiceImplementation == null)
            {
                ServiceImplementation = DependencyService.Get<IScreenService>();
                // The saved setting is pushed to the platform right after the service is obtained.
                OrientationLock = AppSettings.OrientationLock;
            }
        }
        #endregion

        #region Services

        public static void PreventSleep()
        {
            ServiceImplementation.PreventSleep();
        }

        public static void AllowSleep()
        {
            ServiceImplementation.AllowSleep();
        }

        public static void EnterFullScreen()
        {
            ServiceImplementation.EnterFullScreen();
        }

        public static void ExitFullScreen()
        {
            ServiceImplementation.ExitFullScreen();
        }
        #endregion
    }
}
