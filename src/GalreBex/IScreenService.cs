namespace GalreBex
{
    /// <summary>
    /// The phone's screen: sleep, full screen and orientation (implemented by the platform project).
    /// </summary>
    public interface IScreenService
    {
        bool IsSleepAllowed { get; }
        bool IsFullScreen { get; }
        OrientationLock OrientationLock { get; set; }
        void PreventSleep();
        void AllowSleep();
        void EnterFullScreen();
        void ExitFullScreen();
    }
}
