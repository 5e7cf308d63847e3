// Stands in for MSAL's Android-only AuthenticationContinuationHelper (the served Microsoft.Identity.Client has it only in its
// Android build). There is no browser round trip here, so an activity result is handed nowhere.
namespace Microsoft.Identity.Client
{
    public static class AuthenticationContinuationHelper
    {
        public static void SetAuthenticationContinuationEventArgs(int requestCode, global::Android.App.Result resultCode, global::Android.Content.Intent data)
        {
        }
    }
}
