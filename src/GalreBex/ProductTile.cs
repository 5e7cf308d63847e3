/*
 * Links a product SKU to a tile and flags whether it is purchasable and whether it is the default
 * product. LinkedTile loads the tile by tileID on first use or takes one assigned directly, and
 * GetChildren yields it as the record's only child.
 */
using System;
using System.Xml.Serialization;
using SQLite;
using System.Collections.Generic;

namespace GalreBex
{

	[DBTableSchema ("productTile")]
	[XmlRoot ("productTile")]
	public class ProductTile : DBObject
	{
		[DBColumnSchema (primaryKey: true)]
		[XmlElement( "productTileID")]
		public long productTileID {get;set;}

		[DBColumnSchema]
		[XmlElement("sku")]
		public string sku {get;set;}

		[DBColumnSchema]
		[XmlElement("tileID")]
		public long tileID {get;set;}

		[DBColumnSchema]
		[XmlElement("isPurchasable")]
		public Boolean isPurchasable {get;set;}

		[DBColumnSchema]
		[XmlElement("defaultProduct")]
		public Boolean defaultProduct {get;set;}

		Tile _LinkedTile;

		[XmlIgnore]
		public Tile LinkedTile { 
			get {
				if (_LinkedTile == null) {
					// Only a non-null result is cached, so a missing tile is looked up again on
					// each access.
					_LinkedTile = App.model.Tiles.GetObjectByID (tileID, false);
				}
				return _LinkedTile;
			}
			set {
				_LinkedTile = value;
			}
		}

		[XmlIgnore]
		public override long ID {
			get {
				return productTileID;
			}
		}

		public override void MergeUpdate(DBObject newObject)
		{
			var newProductTile = newObject as ProductTile;
			if (newProductTile != null) {
				base.MergeUpdate (newProductTile);
				productTileID = newProductTile.productTileID;
				sku = newProductTile.sku;
				tileID = newProductTile.tileID;
				isPurchasable = newProductTile.isPurchasable;
				defaultProduct = newProductTile.defaultProduct;
			}
		}

		public override IEnumerable<DBObject> GetChildren ()
		{
			// Yields LinkedTile even when it is null.
			yield return LinkedTile;
		}
	}
}
