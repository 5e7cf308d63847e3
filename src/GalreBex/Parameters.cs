using System.Linq;

namespace GalreBex
{
    /// <summary>
    /// Holds only the key names under which values are stored through Parameters.
    /// </summary>
    public struct Parameter
    {
        /// <summary>
        /// The username that should be used by the user to log in.
        /// Corresponds to the 'username' server column.
        /// </summary>
        public static string Username
        {
            get => "USERNAME";
        }

        /// <summary>
        /// The ID used to distinguish data for the current user.
        /// Corresponds to the 'superID' server column.
        /// </summary>
        public static string SubscriberID
        {
            get => "SUBSCRIBERID";
        }

        /// <summary>
        /// The last authentication token used by the service to make web calls. This is not exposed, as the service just uses and
        /// manages it on behalf of the user.
        /// </summary>
        public static string AuthToken
        {
            get => "AUTHTOKEN";
        }

        public static string FacebookAuthToken
        {
            get => "FACEBOOKAUTHTOKEN";
        }

        public static string GoogleAuthToken
        {
            get => "GOOGLEAUTHTOKEN";
        }

        /// <summary>
        /// The last time the auth token was renewed. Helps to manage authentication token expiration gracefully.
        /// </summary>
        public static string LastAuthRenewal
        {
            get => "LASTRENEWEDDATE";
        }

        /// <summary>
        /// The receipt sent by the app store when the user purchases a subscription.
        /// </summary>
        public static string LastReceipt
        {
            get => "LASTRECEIPT";
        }

        /// <summary>
        /// With our RestrictionType.custom enum value, the user may encode a custom data model via JSON into a string.
        /// </summary>
        public static string CustomUserData
        {
            get => "CUSTOMUSERDATA";
        }

        /// <summary>
        /// Returns the datetime last updated timestamp from the server.
        /// Used to detect a stale data set when specific user credentials are retrieved from cache.
        /// </summary>
        public static string DateTimeModelUpdated
        {
            get => "DATETIMEUPDATED";
        }

        /// <summary>
        /// Return the datetime last updated timestamp from the server, but associate
        /// it specifically to the account of a logged in user for refresh data retrieval needs.
        /// </summary>
        public static string DateTimeAccountSynced
        {
            get => "DATETIMEACCOUNTSYNCED";
        }

        /// <summary>
        /// Stores the build number from the latest download. This is used currently to check
        /// for updated caches from the server since they may have not been updated since the last build.
        /// </summary>
        public static string LastKnownVersion
        {
            get => "LASTKNOWNVERSION";
        }

        /// <summary>
        /// Which third-party service holds the authentication token for a user. This would be Mimetra,
        /// Facebook, or Google.
        /// </summary>
        public static string AuthenticationProvider
        {
            get => "AUTHENTICATIONPROVIDER";
        }

        /// <summary>
        /// The date after which a user can request another OS reivew request.
        /// </summary>
        public static string NextReviewRequestAllowed
        {
            get => "NEXTREVIEWREQUESTALLOWED";
        }
    }

    public static class Parameters
    {
        /// <summary>
        /// Resolved on every access rather than held in a field.
        /// </summary>
        private static DualParameters parameters => DualParameters.GetService();

        // Pre-Flight Parameters (they use a special table in sqlite so they can be read
        // before the service boots and the database begins locking, the boot time is redduced)
        public static void ClearPreFlight()
        {
            DualParameters.ClearPreFlight();
        }

        /// <summary>
        /// Retrieves the value stored in the SQLITE database with the given identifier.
        /// </summary>
        /// <param name="name">The key for the data to retrieve.</param>
        public static string GetParameter(string name)
        {
            // May return null for a missing key; callers such as LastSyncTime supply their own
            // default.
            return parameters.GetParameter(name);
        }

        /// <summary>
        /// Stores the given value in the SQLITE database with the value of the given name.
        /// </summary>
        /// <param name="name">The key for the data to be stored.</param>
        /// <param name="paramValue">The value for the data to be stored.</param>
        public static void SaveParameter(string name, string paramValue)
        {
            // Null is stored as an empty string, so a saved null reads back as empty rather than
            // missing.
            parameters.SaveParameter(name, paramValue ?? "");
        }

        public static void SaveParameter(string name, int paramValue)
        {
            parameters.SaveParameter(name, paramValue.ToString());
        }
    }
}
