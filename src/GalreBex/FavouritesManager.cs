/*
 * Keeps the user's favourite tiles as Favourite records, indexed by tile UUID in a non-unique
 * cache so one tile can map to several records. Every operation starts from GetFavouriteForTile,
 * which picks the first record for the tile whose IsAvailableToUser holds. Toggle, Add and Remove
 * build on that lookup, and Add and Remove each track an analytics event only when they actually
 * change something.
 */
using System.Linq;
using System.Xml.Serialization;

namespace GalreBex
{
  [XmlRoot("favouriteList")]
  public class FavouritesManager : MutableDBCollection<Favourite>
  {
    /// <summary>
    /// The getters hand out only unsynced records and deleted IDs, while the setters replace the
    /// load lists and turn a null array into an empty list.
    /// </summary>
    [XmlElement("favourite")] public Favourite[] _ObjectsToLoad { get => GetUnsyncedObjects().ToArray(); set => ObjectsToLoad = value?.ToList() ?? new System.Collections.Generic.List<Favourite>(); }
    [XmlElement("favouriteIDToDelete")] public long[] _ObjectIDsToDelete { get => GetDeletedObjectIDs().ToArray(); set => ObjectIDsToDelete = value?.ToList() ?? new System.Collections.Generic.List<long>(); }

    public FavouritesManager()
    {
      // Initialize cache lookup for tile
      Cache.CreateNonUniqueCache(nameof(Favourite.tileUUID));
    }

    public bool IsFavourite(Tile tile)
    {
      var favourite = GetFavouriteForTile(tile);

      // Favourite exists for this tile
      return favourite != null;
    }

    public void Toggle(Tile tile)
    {
      if (IsFavourite(tile))
      {
        Remove(tile);
        return;
      }

      Add(tile);
    }

    /// <summary>
    /// A tile with no record available to the user gives null, which is what makes IsFavourite
    /// false and lets Add create a new record.
    /// </summary>
    private Favourite GetFavouriteForTile(Tile tile)
    {
      // Look through all favourites and find one that matches this tile
      var favourites = Cache.GetFilteredCache(nameof(Favourite.tileUUID), tile.uuid);
      foreach (var favourite in favourites)
        if (favourite.IsAvailableToUser) return favourite;

      return null;
    }

    public void Remove(Tile tile)
    {
      var favouriteForTile = GetFavouriteForTile(tile);

      if (favouriteForTile != null)
      {
        DeleteObject(favouriteForTile);
        AnalyticsService.TrackEvent(EventCategory.Unfavourited, tile);
      }
    }

    public void Add(Tile tile)
    {
      // A tile ID of 0 is rejected with an ArgumentException. If a favourite already exists,
      // nothing is saved and no event is sent, so adding twice stores one record.
      if (tile.ID != 0)
      {
        var favouriteForTile = GetFavouriteForTile(tile);

        if (favouriteForTile == null)
        {
          var now = DateUtil.ServerNowString;

          favouriteForTile = new Favourite
          {
            tileUUID = tile.uuid,
            deleted = false,
            username = Authentication.Subscriber.Uuid,
            dateTimeCreated = now,
            dateTimeModified = now,
          };

          CacheObject(favouriteForTile);
          SaveRecord(favouriteForTile);
          AnalyticsService.TrackEvent(EventCategory.Favourited, tile);
        }
      }
      else
      {
        throw new System.ArgumentException("FavouritesManager -> AddFavourite(tileID = 0): Cannot favourite a default tile...");
      }
    }
  }
}
