/*
 * Checks and requests MAUI runtime permissions by permission type, with every check and request
 * going through the replaceable Ask delegate. Require checks first and requests only when the
 * status is not Granted. The request runs on the main thread with App.SuppressSleepResume set for
 * its duration. A Disabled or Restricted result, or a denial not fixed through settings, throws
 * MissingPermissionException after telling the user.
 */
using Microsoft.Maui.ApplicationModel;
using static Microsoft.Maui.ApplicationModel.Permissions;
using System;
using System.Threading.Tasks;

namespace GalreBex
{
    /// <summary>
    /// The message carries the permission type's name, for example "Permission could not be granted
    /// for: LocationWhenInUse" when TPermission is that type.
    /// </summary>
    public class MissingPermissionException<TPermission> : Exception where TPermission : BasePermission
    {
        public MissingPermissionException()
            : base($"Permission could not be granted for: {typeof(TPermission).Name}") { }
    }

    public static class PermissionService
    {
        /// <summary>
        /// Checks (false) or requests (true) a permission; a host without MAUI's platform layer sets its own.
        /// </summary>
        public static Func<BasePermission, bool, Task<PermissionStatus>> Ask { get; set; } = (p, request) => request ? p.RequestAsync() : p.CheckStatusAsync();

        public static async Task Require<TPermission>() where TPermission : BasePermission, new()
        {
            // Any status other than Granted, including Unknown and Denied, leads to a request.
            if (await Ask(new TPermission(), false) != PermissionStatus.Granted)
                await Request<TPermission>();
        }

        public static async Task<bool> HasPermission<TPermission>() where TPermission : BasePermission, new()
        {
            return await Ask(new TPermission(), false) == PermissionStatus.Granted;
        }

        static async Task Request<TPermission>() where TPermission : BasePermission, new()
        {
            try
            {
                // Cleared in finally, so it resets on every exit path, including each throw below.
                App.SuppressSleepResume = true;
                var result = await Device.GetResultFromMainThread(async () =>
                {
                    return await Ask(new TPermission(), true);
                });
                switch (result)
                {
                    // Default and Granted fall through without error, so statuses like Unknown do
                    // not throw. Disabled and Restricted show an alert and throw.
                    default:
                        break;
                    case PermissionStatus.Disabled:
                    case PermissionStatus.Restricted:
                        {
                            var msg = "It seems that the " + typeof(TPermission).Name + " service is disabled.\n\nPlease check your settings and enable it if required.";
                            ApplicationAPI.Interface.DisplayAlert("Feature Disabled", msg, "OK");
                            throw new MissingPermissionException<TPermission>();
                        }
                    case PermissionStatus.Denied:
                        {
                            var msg = typeof(TPermission).Name + " permission was denied, without this permission " + AppSettings.AppName + " won't work as expected.\n\nWould you like to go to the settings to enable it?";
                            // Declining the prompt throws. Accepting awaits the external settings
                            // task, then only checks (does not request) the status again, breaking
                            // out if granted and throwing otherwise.
                            if (await ApplicationAPI.Interface.DisplayPrompt("Permission Unavailable", msg, "Go To Settings", "No"))
                            {
                                await Device.RunExternalTask(() =>
                                {
                                    Device.OpenAppSettings();
                                });

                                if (await HasPermission<TPermission>())
                                    break;

                                throw new MissingPermissionException<TPermission>();
                            }
                            throw new MissingPermissionException<TPermission>();
                        }
                    case PermissionStatus.Granted:
                        break;
                }
            }
            finally
            {
                App.SuppressSleepResume = false;
            }
        }  
    }
}
