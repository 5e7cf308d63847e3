/*
 * Manages tiles. It provides a default tile, a unique cache by uuid, access-time tracking and the
 * tile lists that screens draw from. Access times are cleared in both memory and the table, but
 * SetAccessed writes only to the table. The searchable, newest and recent lists share one filter:
 * a nonzero tileID, available, an action other than NOTHING, visible under entitlement rules, and
 * not the home tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace GalreBex
{
  [XmlRoot("tileList")]
  public class TileManager : DBCollection<Tile>
  {
    [XmlElement("tile")] public override List<Tile> ObjectsToLoad { get; set; }
    [XmlElement("tileIDToDelete")] public override List<long> ObjectIDsToDelete { get; set; }

    public TileManager()
    {
      // Create a default tile record to display while the app is loading
      SetDefaultRecord(new Tile
      {
        accessType = TileAccessType.VISIBLE_TO_ALL,
        enableNavBar = true,
        title = "No Tile",
        tileAction = TileAction.LINKTOSTAGE,
        dateTimeCreated = "1970-01-01 00:00:00",
        dateTimeModified = "1970-01-01 00:00:00",
      });

      // Initialize cache lookup with general index
      Cache.CreateUniqueCache(nameof(Tile.uuid));
    }

    public void ClearAccessTimes()
    {
      // Cached tiles get an empty string while the column is set to NULL, and both states count as
      // never accessed for GetRecentTiles.
      foreach (var tile in GetAllObjects().Where(t => !string.IsNullOrEmpty(t.dateTimeAccessed)))
        tile.dateTimeAccessed = "";

      Database.ExecuteNonQuery($"UPDATE {TableName} SET dateTimeAccessed = NULL");
    }

    public void SetAccessed(long tileID, string dateTimeAccessed)
    {
      // Nothing is recorded when history is disallowed. Single quotes are doubled to form the SQL
      // literal, and the cached tile is left unchanged.
      if (UserSettings.AllowHistory)
        Database.ExecuteNonQuery($"UPDATE {TableName} SET dateTimeAccessed = '{dateTimeAccessed?.Replace("'", "''")}' WHERE {PrimaryKey} = {tileID}");
    }

    public Tile GetTileByUUID(string uuid)
    {
      return GetObjectByID(uuid);
    }

    public virtual IEnumerable<Tile> GetTileListByUUIDs(IEnumerable<string> objectUUIDsToLoad)
    {
      return GetObjectList(objectUUIDsToLoad.ToArray());
    }

    public IEnumerable<Tile> GetAnnotatedTiles()
    {
      return GetTileListByUUIDs(Authentication.CurrentAccount.Annotations.GetAnnotatedTileUUIDs());
    }

    public IEnumerable<Tile> GetPurchasedTiles()
    {
      // Tile IDs come from the current account's purchase entitlements joined to productTile, and
      // tiles whose action is NOTHING are dropped.
      return GetObjectListByIDs(Authentication.CurrentAccount.Entitlements.GetPurchasedTileIDs()).Where(x => x.tileAction != TileAction.NOTHING);
    }

    public IEnumerable<Tile> GetSearchableTiles()
    {
      var homeTileID = App.model.GetHomeTile().ID;
      return GetAllObjects().Where(t => t.tileID != 0 && t.IsAvailable && t.tileAction != TileAction.NOTHING && t.IsEntitledForVisibility && t.ID != homeTileID);
    }

    public IEnumerable<Tile> GetNewestTiles()
    {
      var homeTileID = App.model.GetHomeTile().ID;
      // Sorted by creation date, newest first, and limited to 20 tiles.
      return GetAllObjects().Where(t => t.tileID != 0 && t.IsAvailable && t.tileAction != TileAction.NOTHING && t.IsEntitledForVisibility && t.ID != homeTileID)
                                      .OrderByDescending(t => DateUtil.ToDateTime(t.dateTimeCreated, DateUtil.MySQLDateTime)).Take(20);
    }

    public IEnumerable<Tile> GetRecentTiles()
    {
      var homeTileID = App.model.GetHomeTile().ID;
      // Only tiles with an access time are included, ordered most recent first and limited to 10.
      return GetAllObjects().Where(t => t.tileID != 0 && t.IsAvailable && t.tileAction != TileAction.NOTHING && t.IsEntitledForVisibility && t.ID != homeTileID && !string.IsNullOrEmpty(t.dateTimeAccessed))
                                      .OrderByDescending(t => t.dateTimeAccessed != null ? DateUtil.ToDateTime(t.dateTimeAccessed, DateUtil.MySQLDateTime) : (DateTime?)null).Take(10);
    }

    public IEnumerable<Tile> GetContentTiles(bool showBlocked = false)
    {
      // showBlocked skips the access entitlement check and returns every tile with a nonzero
      // linkedResponsiveContentID.
      if (showBlocked)
        return GetAllObjects().Where(t => t.linkedResponsiveContentID != 0);

      return GetAllObjects().Where(t => t.IsEntitledForAccess && t.linkedResponsiveContentID != 0);
    }
  }
}
