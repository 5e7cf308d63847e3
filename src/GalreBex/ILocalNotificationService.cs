namespace GalreBex.Utilities.Notifications.Local
{
    /// <summary>
    /// The phone's local notifications and alarms (implemented by the platform project).
    /// </summary>
    public interface ILocalNotificationService
    {
        void Initialize();
        void SendNotification(string title, string message);
        void SendNotification(AlarmNotification alarm);
        void Cancel(int id);
    }

    public class LocalNotificationEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
