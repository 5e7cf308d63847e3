namespace GalreBex
{
    /// <summary>
    /// Push notifications (implemented by the platform project).
    /// </summary>
    public interface IRemoteNotificationService
    {
        bool NotificationsEnabled { get; }
        Task<bool> SetSubscription(bool enabled);
        void SendMessage(string message);
    }
}
