/*
 * Maps tiles to product SKUs through ProductTile rows that are cached by tileID, so one tile can
 * carry several SKUs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace GalreBex
{
  [XmlRoot("productTileList")]
  public class ProductTileManager : DBCollection<ProductTile>
  {
    [XmlElement("productTile")] public override List<ProductTile> ObjectsToLoad { get; set; }
    [XmlElement("productTileIDToDelete")] public override List<long> ObjectIDsToDelete { get; set; }

    public ProductTileManager()
    {
      // Initialize cache lookup for tileID
      Cache.CreateNonUniqueCache(nameof(ProductTile.tileID));
    }

    public HashSet<string> GetSkusForTile(Tile tile)
    {
      return GetSkusForTile(tile.ID);
    }

    public HashSet<string> GetSkusForTile(long tileID)
    {
      var productTiles = Cache.GetFilteredCache(nameof(ProductTile.tileID), tileID);

      // Duplicate SKUs collapse into one set entry, and a null cache result gives null rather than
      // an empty set.
      return productTiles?.Select(pt => pt.sku).ToHashSet();
    }
  }
}
