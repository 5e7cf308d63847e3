/*
 * Links a tile, by tileID, to a SKU, an authentication flag and a priority order. IsEntitled
 * combines the current account's SKU entitlement with a login check. Tile is loaded lazily and
 * cleared by MergeUpdate, so a changed tileID takes effect on the next access.
 */
using SQLite;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace GalreBex
{
	[DBTableSchema("homeTile")]
	[XmlRoot ("homeTile")]
	public class HomeTile : DBObject
	{

		Tile _Tile;

		[DBColumnSchema (primaryKey: true)]
		[XmlElement("homeTileID")]
		public long homeTileID { get; set; }

		[DBColumnSchema]
		[XmlElement("uuid")]
		public string uuid { get; set; }

		[DBColumnSchema]
		[XmlElement("sku")]
		public string sku { get; set; }

		[DBColumnSchema]
		[XmlElement("tileID")]
		public long tileID { get; set; }


		[DBColumnSchema]
		[XmlElement("authenticated")]
		public bool authenticated { get; set; }

		[DBColumnSchema]
		[XmlElement("priorityOrder")]
		public int priorityOrder { get; set; }



		[XmlIgnore]
		public override long ID {
			get {
				return homeTileID;
			}
		}

		[XmlIgnore]
		public bool IsEntitled {
			get {
				// The SKU entitlement is needed in every case, and a logged-in user only when
				// authenticated is set.
				return Authentication.CurrentAccount.Entitlements.IsEntitled (sku)
				&& (!authenticated || Authentication.Authenticated);
			}

		}

		[XmlIgnore]
		public Tile Tile {
			get {
				if (_Tile == null) {
					// A null result is not cached, so the lookup runs again on the next access.
					_Tile = App.model.Tiles.GetObjectByID (tileID, false);
				}
				return _Tile;
			}
		
		}

		public override void MergeUpdate(DBObject newObject)
		{
			var newHomeTile = newObject as HomeTile;
			if (newHomeTile != null) {
				base.MergeUpdate (newHomeTile);
				uuid = newHomeTile.uuid;
				sku = newHomeTile.sku;
				tileID = newHomeTile.tileID;
				authenticated = newHomeTile.authenticated;
				priorityOrder = newHomeTile.priorityOrder;
				_Tile = null;
			}
		}

		public override IEnumerable<DBObject> GetChildren ()
		{
			yield return Tile;
		}

	}
}
