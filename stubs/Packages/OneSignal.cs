// Stands in for OneSignalSDK.DotNet (v4-style API): Initialize gives this install a subscription id; the device stand-in or a test
// delivers a notification with RaiseWillShow / RaiseOpened.
namespace OneSignalSDK.DotNet.Core
{
    public class Notification
    {
        public string notificationId { get; set; }
        public string body { get; set; }
        public IDictionary<string, object> additionalData { get; set; }
    }

    public class NotificationOpenedResult
    {
        public Notification notification { get; set; }
    }

    public class PushSubscriptionState
    {
        public string userId { get; set; }
        public string pushToken { get; set; }
    }

    public delegate void NotificationOpenedDelegate(NotificationOpenedResult result);

    public delegate Notification NotificationWillShowDelegate(Notification notification);
}

namespace OneSignalSDK.DotNet
{
    using OneSignalSDK.DotNet.Core;

    public class OneSignal
    {
        public static OneSignal Default { get; } = new();

        public PushSubscriptionState PushSubscriptionState { get; } = new();

        public event NotificationOpenedDelegate NotificationOpened;

        public event NotificationWillShowDelegate NotificationWillShow;

        public void Initialize(string appId)
        {
            PushSubscriptionState.userId ??= Guid.NewGuid().ToString();
            PushSubscriptionState.pushToken ??= Guid.NewGuid().ToString("N");
        }

        // Returns the notification to show (a handler may replace it, or return null to hide it).
        public Notification RaiseWillShow(Notification notification) =>
            NotificationWillShow is { } handler ? handler(notification) : notification;

        public void RaiseOpened(Notification notification) =>
            NotificationOpened?.Invoke(new NotificationOpenedResult { notification = notification });
    }
}
