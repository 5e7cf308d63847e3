/*
 * Supplies the device ID as the Android secure setting ANDROID_ID, read through the application
 * context's content resolver on every access.
 */
using Android.App;
using Android.Provider;
using GalreBex;

namespace PriviNix
{
	public class UuidServiceImplementation : IUuidService
	{
		public string DeviceID => Settings.Secure.GetString(global::Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
	}
}
