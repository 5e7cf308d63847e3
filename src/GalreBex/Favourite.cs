using SQLite;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GalreBex
{
	[DBTableSchema ("favourite")]
    [XmlRoot ("favourite")]
	public class Favourite : MutableDBObject
	{
		[DBColumnSchema (primaryKey:true)]
		[JsonProperty("favouriteID")]
		[XmlElement("favouriteID")]
		public long favouriteID  { get; set; }

		[JsonIgnore]
		[XmlIgnore]
		public override long ID { get { 
				// A favourite without a server ID gets a stable negative ID from subscriber and
				// tile, so favouriting the same tile twice maps to one record; none before its tile
				// is known (the server's XML sets the ID after the fields whose setters read it).
				if (favouriteID == 0 && tileUUID != null) {
				    	favouriteID= HashingUtil.HashToNegativeLong (Authentication.Subscriber.Uuid+tileUUID);
				}
				return  favouriteID;
			} 
		}

		[DBColumnSchema]
		[JsonProperty("tileUUID")]
		[XmlElement("tileUUID")]
		public string tileUUID { get; set; }

		Tile _favouriteTile { get; set; }

		[JsonIgnore]
		[XmlIgnore]
		public Tile favouriteTile { 
			get {
				if (_favouriteTile == null) { 
					// Looks up through App.model directly rather than its Tiles collection used
					// elsewhere.
					_favouriteTile = App.model.GetTileByUUID (tileUUID);
				}
				return _favouriteTile;
			}
		}

        public Favourite()
        {
        }

        public Favourite(Tile tile)
        {
			// Throws if tile is null.
			tileUUID = tile.uuid;
			dateTimeModified = DateUtil.ServerNowString;
			dateTimeCreated = dateTimeModified;
        }

		public override void MergeUpdate (DBObject newObject)
		{
			var newFavourite = newObject as Favourite;
			if (newFavourite != null) {
				SuppressMutations = true;
				base.MergeUpdate (newFavourite);
				// Only base fields are merged; ID and tileUUID stay as they were, and the cached
				// tile is cleared.
				_favouriteTile = null;
				SuppressMutations = false;
			}
		}

		public override IEnumerable<DBObject> GetChildren ()
		{
			yield return favouriteTile;
		}
	}

}
