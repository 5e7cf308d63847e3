/*
 * Opens the system app details screen for the package named by AppSettings.AppID, starting it from
 * the application context. This is why it sets NewTask.
 */
using System;
using Android.Content;
using Android.Net;
using GalreBex;

namespace PriviNix
{
    public class SettingsService : ISettingsService
    {
        public void OpenAppSettings()
        {
            var intent = new Intent("android.settings.APPLICATION_DETAILS_SETTINGS");
            intent.AddFlags(ActivityFlags.NewTask);
            var uri = Android.Net.Uri.FromParts("package", AppSettings.AppID, null);
            intent.SetData(uri);
            Android.App.Application.Context.StartActivity(intent);
        }
    }
}
