using SQLite;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GalreBex
{
	[DBTableSchema ("policyAcceptance")]
    [XmlRoot ("policyAcceptance")]
	public sealed class PolicyAcceptance : MutableDBObject
	{
		[JsonIgnore]
		[XmlIgnore]
		public override long ID { get { 
				// A missing ID is derived from subscriber and tile UUID, giving one acceptance per
				// subscriber and policy tile; none before its tile is known (the server's XML sets
				// the ID after the fields whose setters read it).
				if (policyAcceptanceID == 0 && tileUUID != null) {
				    	policyAcceptanceID= HashingUtil.HashToNegativeLong (Authentication.Subscriber.Uuid+tileUUID);
				}
				return  policyAcceptanceID;
			} 
		}

		[DBColumnSchema (primaryKey: true)]
		[JsonProperty ("policyAcceptanceID")]
		[XmlElement ("policyAcceptanceID")]
		public long policyAcceptanceID { get; set; }

		[DBColumnSchema]
		[JsonProperty ("tileUUID")]
		[XmlElement ("tileUUID")]
		public string tileUUID { get; set; }

		Tile _PolicyTile;

		[JsonIgnore]
		[XmlIgnore]
		public Tile PolicyTile { 
			get {
				if (_PolicyTile == null) {
					// The tile is looked up by UUID through the by-ID method rather than by
					// tileID.
					_PolicyTile = App.model.Tiles.GetObjectByID (tileUUID, false);
				}
				return _PolicyTile;
			}
		}

		public PolicyAcceptance ()
		{ }

		public PolicyAcceptance (Tile tile)
		{
			// Caches the given tile so the lookup is skipped until a value is needed after it.
			_PolicyTile = tile;
			tileUUID = tile.uuid;
			dateTimeCreated = DateUtil.ServerNowString;
			dateTimeModified = dateTimeCreated;
		}

		public override void MergeUpdate (DBObject newObject)
		{
			var newPolicyAcceptance = newObject as PolicyAcceptance;
			if (newPolicyAcceptance != null) {
				SuppressMutations = true;
				base.MergeUpdate (newPolicyAcceptance);
				policyAcceptanceID = newPolicyAcceptance.policyAcceptanceID;
				tileUUID = newPolicyAcceptance.tileUUID;
				// tileUUID may change here, yet the cached tile is not cleared, so an earlier
				// lookup stays in use.
				SuppressMutations = false;
			}
		}

		public override IEnumerable<DBObject> GetChildren ()
		{
			yield return PolicyTile;
		}
	}

}
