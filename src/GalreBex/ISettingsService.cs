namespace GalreBex
{
    /// <summary>
    /// Opens the phone's settings page of this app (implemented by the platform project).
    /// </summary>
    public interface ISettingsService
    {
        void OpenAppSettings();
    }
}
