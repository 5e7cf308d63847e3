/*
 * Records a right to a product SKU, with its origin, expiry and consumable unit count. ID comes
 * from the server or, for locally made entitlements, from a hash. expiryDate and consumableUnits
 * persist mutations on each set, and MergeUpdate copies server values with that suppressed.
 */
using SQLite;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalreBex
{
	[DBTableSchema("entitlement")]
	[XmlRoot ("entitlement")]
	public class Entitlement : MutableDBObject
	{

		[DBColumnSchema (primaryKey: true)]
		[JsonProperty ("entitlementID")]
		[XmlElement ("entitlementID")]
		public long entitlementID { get; set; }

		[JsonIgnore]
		[XmlIgnore]
		public override long ID { 
			get { 
				// A non-server entitlement with no ID gets a negative hash of subscriber UUID, SKU
				// and numeric source, stored back so it stays fixed; a server-granted one keeps 0.
				if (entitlementID == 0 && source != EntitlementSource.ServerGranted) {
					entitlementID=HashingUtil.HashToNegativeLong ($"{Authentication.Subscriber.Uuid}{sku}{(int)source}");
				}
				return entitlementID;
			} 
		}

		[DBColumnSchema]
		[JsonProperty("sku")]
		[XmlElement("sku")]
		public string sku { get; set; }

		[DBColumnSchema]
		[JsonProperty("source")]
		[XmlElement ("source")]
		public EntitlementSource source { get; set; }

		[DBColumnSchema]
		[JsonProperty("expiryDate")]
		[XmlElement ("expiryDate")]
		public string expiryDate {
			get { return _expiryDate; }
			set { _expiryDate = value; PersistMutations (); }
		} string _expiryDate;


		[DBColumnSchema]
		[JsonProperty("transactionID")]
		[XmlElement ("transactionID")]
		public string transactionID { get; set; }


		[DBColumnSchema]
		[JsonProperty("receipt")]
		[XmlElement ("receipt")]
		public string receipt { get; set; }

		[DBColumnSchema]
		[JsonProperty ("consumableUnits")]
		[XmlElement ("consumableUnits")]
		public int consumableUnits {
			get { return _consumableUnits; }
			set { _consumableUnits = value; PersistMutations (); }
		} int _consumableUnits;

		[JsonIgnore]
		[XmlIgnore]
		public bool IsPurchase {
			get {
				// Only the Apple and Google in-app purchase sources count as purchases.
				return source == EntitlementSource.AppleInAppPurchase	|| source == EntitlementSource.GoogleInAppPurchase;
			}
		}

		[JsonIgnore]
		[XmlIgnore]
		public bool IsExpired {
			get {
				// An empty or missing expiryDate means the entitlement never expires.
				return !string.IsNullOrEmpty (expiryDate) && DateUtil.ToDateTime (expiryDate) < DateUtil.ServerTimeNow;
			}
		}

		public bool Consume (int numberToConsume)
		{
			// Units are taken only if enough remain: with 3 units, consuming 3 leaves 0, marks the
			// entitlement deleted and returns true, while consuming 4 returns false and changes
			// nothing.
			if (numberToConsume <= consumableUnits) {
				consumableUnits -= numberToConsume;
				if (consumableUnits == 0) {
					deleted = true;
				}
				return true;
			}
			return false;
		}

		public override void MergeUpdate (DBObject newObject)
		{
			var newEntitlement = newObject as Entitlement;
			if (newEntitlement != null) {
				SuppressMutations = true;
				base.MergeUpdate (newEntitlement);
				sku = newEntitlement.sku;
				receipt = newEntitlement.receipt;
				transactionID = newEntitlement.transactionID;
				source = newEntitlement.source;
				expiryDate = newEntitlement.expiryDate;
				consumableUnits = newEntitlement.consumableUnits;
				SuppressMutations = false;
			}
		}

	}
}
