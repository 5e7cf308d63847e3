/*
 * Provides a single switch that subscribes or unsubscribes the device from remote notifications
 * through RemoteNotificationService.
 */
using System;


using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalreBex
{
	public class NotificationSettings: SettingsSubSection
	{
        readonly SwitchCell NotificationsEnabled;

		public NotificationSettings(): base()
		{
            Title = "Mobile Notifications";

            NotificationsEnabled = new SwitchCell(RemoteNotificationService.NotificationsEnabled)
            {
                Name = "Enable Notifications",
                Description = "Receive notifications based on your subscriptions and entitled content."
            };

            NotificationsEnabled.Toggled += OnNotificationsToggled;

            Cells.Add(NotificationsEnabled);
        }

        public async void OnNotificationsToggled(object sender, ToggledEventArgs args)
        {
            // Acts only when the switch disagrees with the service state. It then sets the switch
            // to the result of SetSubscription, so a request that returns false leaves the switch
            // off.
            if (args.Value != RemoteNotificationService.NotificationsEnabled)
                NotificationsEnabled.IsToggled = await RemoteNotificationService.SetSubscription(args.Value);
        }
    }
}
