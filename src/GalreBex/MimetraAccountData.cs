using System.Xml.Serialization;

namespace GalreBex.Utilities.Authentication
{
    /// <summary>
    /// The subscriber's account: the credentials and the lists synced with the account server (ws/v2/accountSync).
    /// </summary>
    [XmlRoot("accountData")]
    public class MimetraAccountData
    {
        [XmlElement("credentials")]
        public Credentials Credentials { get; set; }

        [XmlElement("entitlementList")]
        public EntitlementManager Entitlements { get; set; } = new();

        [XmlElement("favouriteList")]
        public FavouritesManager Favourites { get; set; } = new();

        [XmlElement("policyAcceptanceList")]
        public PolicyAcceptanceManager AcceptedPolicies { get; set; } = new();

        [XmlElement("annotationList")]
        public AnnotationManager Annotations { get; set; } = new();

        [XmlElement("alarmNotificationList")]
        public AlarmNotificationManager Alarms { get; set; } = new();

        [XmlElement("customData")]
        public string CustomData { get; set; }

        /// <summary>
        /// Points every list at the current subscriber (the guest rows when signed out); a signed-out account has no
        /// custom data.
        /// </summary>
        public void Refresh()
        {
            var uuid = Credentials?.Uuid ?? "";
            Entitlements.Username = uuid;
            Favourites.Username = uuid;
            AcceptedPolicies.Username = uuid;
            Annotations.Username = uuid;
            Alarms.Username = uuid;
            if (Credentials?.Authenticated != true)
                CustomData = null;
        }

        /// <summary>
        /// Merges the server's answer: signed-in credentials (keeping the provider's service token unless sent), each list,
        /// and the custom data when sent.
        /// </summary>
        public void MergeUpdate(MimetraAccountData update)
        {
            if (update.Credentials?.Authenticated == true)
            {
                update.Credentials.ServiceAuthToken ??= Credentials.ServiceAuthToken;
                update.Credentials.ServiceAuthTokenExpiryDate ??= Credentials.ServiceAuthTokenExpiryDate;
                Credentials.MergeUpdate(update.Credentials);
            }
            Refresh();
            Entitlements.MergeUpdate(update.Entitlements);
            Favourites.MergeUpdate(update.Favourites);
            AcceptedPolicies.MergeUpdate(update.AcceptedPolicies);
            Annotations.MergeUpdate(update.Annotations);
            Alarms.MergeUpdate(update.Alarms);
            if (update.CustomData != null)
                CustomData = update.CustomData;
        }
    }
}
