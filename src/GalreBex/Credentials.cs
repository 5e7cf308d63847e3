using System.Xml.Serialization;

namespace GalreBex.Utilities.Authentication
{
    /// <summary>
    /// The subscriber's credentials: the body of every request to the app's servers, stored as the single row of the
    /// credentials table (the password is sent but never stored). A guest has an empty Uuid, the guest rows' username.
    /// </summary>
    [DBTableSchema("credentials")]
    [XmlRoot("credentials")]
    public class Credentials : DBSingleRecordTable<Credentials>
    {
        private string _Uuid = "";

        [DBColumnSchema]
        public AuthenticationProvider AuthenticationType { get; set; }

        [DBColumnSchema]
        public string Username { get; set; }

        public string Password { get; set; }

        [DBColumnSchema]
        public string Firstname { get; set; }

        /// <summary>
        /// Lower case and never null: the account lists compare it with their lower-cased username.
        /// </summary>
        [DBColumnSchema]
        public string Uuid { get => _Uuid; set => _Uuid = value?.ToLower() ?? ""; }

        [DBColumnSchema]
        public string AuthToken { get; set; }

        [DBColumnSchema]
        public string ServiceAuthToken { get; set; }

        [DBColumnSchema]
        public string ServiceAuthTokenExpiryDate { get; set; }

        [XmlIgnore]
        public bool Authenticated => !string.IsNullOrEmpty(AuthToken);

        [XmlIgnore]
        public bool ServiceAuthenticated => !string.IsNullOrEmpty(ServiceAuthToken)
            && (string.IsNullOrEmpty(ServiceAuthTokenExpiryDate) || DateUtil.ToDateTime(ServiceAuthTokenExpiryDate) > DateUtil.ServerTimeNow);

        /// <summary>
        /// Back to a guest, in memory and in the database.
        /// </summary>
        public void Clear() => MergeUpdate(new Credentials());
    }
}
