using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.Data.Sqlite;

namespace GalreBex
{
  /// <summary>
  /// Synced with the server as XML; only unsynced entitlements and deleted IDs are written out, and
  /// a missing element on load becomes an empty list.
  /// </summary>
  [XmlRoot("entitlementList")]
  public class EntitlementManager : MutableDBCollection<Entitlement>
  {
    /// <summary>
    /// A sku like "pro_pack.1" passes; "ab", "Pro" and "pro-pack" fail the pattern.
    /// </summary>
    private const string SkuRegex = "^[a-z0-9._]{3,}$"; // Min length of 3, lowercase alphanumerics only, '.' and '_' allowed, but not '-'

    [XmlElement("entitlement")] public Entitlement[] _ObjectsToLoad { get => GetUnsyncedObjects().ToArray(); set => ObjectsToLoad = value?.ToList() ?? new List<Entitlement>(); }
    [XmlElement("entitlementIDToDelete")] public long[] _ObjectIDsToDelete { get => GetDeletedObjectIDs().ToArray(); set => ObjectIDsToDelete = value?.ToList() ?? new List<long>(); }

    public EntitlementManager()
    {
      // Initialize cache lookup for sku
      Cache.CreateNonUniqueCache(nameof(Entitlement.sku));
    }

    /// <summary>
    /// Grants an entitlement for a given sku, expiry and transaction information for a given source type.
    /// If entitlement already exists, with the same expiry date, new entitlement will not be granted and the other will be used instead.
    /// </summary>
    /// <exception cref="JSException">Thrown if invalid SKU</exception>
    public void GrantEntitlement(string newSku, EntitlementSource newSource, string transactionIdentifier = null, string receipt = null, string expiry = null)
    {
      // Validation runs before any lookup, so an invalid sku never reaches the cache or the table.
      if (!IsValidSku(newSku))
        throw new JSException(ErrorType.InvalidSku);

      // Get all similar entitlements with the same sku
      var entitlements = Cache.GetFilteredCache(nameof(Entitlement.sku), newSku).Where(e => e.source == newSource);

      // Only the first entitlement with the same sku and source is looked at; the method returns
      // after it whether or not it changed, so no duplicate is created.
      foreach (var entitlement in entitlements)
      {
        // Found a matching entitlement, ensure the expiry is set.
        // The server may not store entitlements with no expiry, so need to check and update if needed. 
        if (!string.IsNullOrEmpty(expiry) && expiry != entitlement.expiryDate)
        {
          // Transaction, receipt and expiry are replaced together, and the modified time is bumped
          // so the change is picked up as unsynced.
          entitlement.transactionID = transactionIdentifier;
          entitlement.receipt = receipt;
          entitlement.expiryDate = expiry;
          entitlement.dateTimeModified = DateUtil.ServerNowString;
        }
        return;
      }

      // Reached only when no entitlement with this sku and source exists.
      MakeAndSaveNewEntitlement(newSku, newSource, transactionIdentifier, receipt, expiry);
    }

    private bool IsValidSku(string sku)
    {
      // Validate sku format
      return Regex.IsMatch(sku, SkuRegex);
    }

    /// <summary>
    /// The entitlement is attributed to the signed-in subscriber and starts with zero consumable
    /// units.
    /// </summary>
    private void MakeAndSaveNewEntitlement(string newSku, EntitlementSource newSource, string transactionIdentifier = null, string newReceipt = null, string expiry = null)
    {
      var now = DateUtil.ServerNowString;

      var newEntitlement = new Entitlement
      {
        sku = newSku,
        source = newSource,
        receipt = newReceipt,
        transactionID = transactionIdentifier,
        consumableUnits = 0,
        expiryDate = expiry,
        username = Authentication.Subscriber.Uuid,
        dateTimeCreated = now,
        dateTimeModified = now
      };

      // Cached first so sku lookups see it at once, then persisted.
      CacheObject(newEntitlement);
      SaveRecord(newEntitlement);
    }

    /// <summary>
    /// Removes entitlements for the sku from every source.
    /// </summary>
    public void RevokeEntitlement(string sku)
    {
      // Remove all entitlements for a given sku.
      var entitlements = Cache.GetFilteredCache(nameof(Entitlement.sku), sku);

      // ToList copies the matches so deleting does not alter the sequence being iterated.
      if (entitlements.Any())
        foreach (var entitlement in entitlements.ToList())
          DeleteObject(entitlement);
    }

    public void RevokeEntitlement(string sku, EntitlementSource source)
    {
      // Remove all entitlements for a given source, e.g. remove restored purchases before re-running a restore.
      var entitlements = Cache.GetFilteredCache(nameof(Entitlement.sku), sku).Where(e => e.source == source);

      // ToList copies the matches so deleting does not alter the sequence being iterated.
      if (entitlements.Any())
        foreach (var entitlement in entitlements.ToList())
          DeleteObject(entitlement);
    }

    /// <summary>
    /// Decides whether a tile can be opened; an unknown access type throws rather than defaulting
    /// to open.
    /// </summary>
    public bool IsEntitledForAccess(Tile tile)
    {
      switch (tile.accessType)
      {
        case TileAccessType.VISIBLE_LOCKED_UNTIL_ENTITLED:
        case TileAccessType.HIDDEN_UNTIL_ENTITLED:
          return IsEntitled(tile);

        case TileAccessType.VISIBLE_LOCKED_UNTIL_SIGNIN:
        case TileAccessType.HIDDEN_UNTIL_SIGNIN:
          return Authentication.Authenticated;

        // Inverted rule: the tile opens only while the user lacks the entitlement.
        case TileAccessType.HIDDEN_WHEN_ENTITLED:
          return !IsEntitled(tile);

        case TileAccessType.HIDDEN_WHEN_SIGNIN:
          return !Authentication.Authenticated;

        case TileAccessType.VISIBLE_TO_ALL:
          return true;

        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Decides whether a tile is shown; the locked types are shown even when they cannot be opened,
    /// and an unknown type is shown.
    /// </summary>
    public bool IsEntitledForVisibility(Tile tile)
    {
      switch (tile.accessType)
      {
        case TileAccessType.HIDDEN_WHEN_SIGNIN:
          if (Authentication.Authenticated) return false; return true;

        case TileAccessType.HIDDEN_WHEN_ENTITLED:
          if (IsEntitled(tile)) return false; return true;

        case TileAccessType.HIDDEN_UNTIL_SIGNIN:
          if (Authentication.Authenticated) return true; return false;

        case TileAccessType.HIDDEN_UNTIL_ENTITLED:
          if (IsEntitled(tile)) return true; return false;

        case TileAccessType.VISIBLE_TO_ALL:
        case TileAccessType.VISIBLE_LOCKED_UNTIL_SIGNIN:
        case TileAccessType.VISIBLE_LOCKED_UNTIL_ENTITLED:
          return true;
      }
      return true;
    }

    /// <summary>
    /// True if any of the tile's skus is entitled; a tile with no sku list is never entitled.
    /// </summary>
    private bool IsEntitled(Tile tile)
    {
      var productSkus = tile.ProductSkus;
      if (productSkus != null)
        foreach (var productSku in productSkus)
          if (IsEntitled(productSku)) return true;
      return false;
    }

    public bool IsEntitled(string sku)
    {
      // An empty or null sku counts as entitled, so a product without a sku is treated as free.
      if (string.IsNullOrEmpty(sku)) return true;
      return GetEntitlementFromSku(sku) != null;
    }

    public Entitlement GetEntitlementFromSku(string sku)
    {
      Entitlement entitlement = null;
      var entitlements = Cache.GetFilteredCache(nameof(Entitlement.sku), sku);

      // Deleted or expired entitlements are skipped; null means no usable entitlement.
      if (entitlements != null && entitlements.Any()) entitlement = entitlements.FirstOrDefault(e => !e.deleted && !e.IsExpired);

      return entitlement;
    }

    public void ValidateUnsyncedPurchases()
    {
      // Unsynced purchases trigger a background store restore; the caller does not wait for it.
      if (GetUnsyncedObjects().Where(e => e.IsPurchase).Any())
        System.Threading.Tasks.Task.Run(() => AppStoreService.Restore(true));
    }

    private List<Entitlement> GetPurchases()
    {
      // Gets all the items marked as a purchase - can also be refunds if the refunded tile still exists in database.
      var query = $"SELECT * FROM {TableName} e WHERE source = {(int)EntitlementSource.Purchase} OR source = {(int)EntitlementSource.PurchaseAndroid};";
      return RunQuery(query);
    }

    public List<long> GetPurchasedTileIDs()
    {
      var purchasedIds = new List<long>();
      // Get tile IDs of any products the user is entitled to
      var query = $"SELECT tileID FROM {TableName} e INNER JOIN productTile p ON (source = {(int)EntitlementSource.Purchase} OR source = {(int)EntitlementSource.PurchaseAndroid}) AND (e.username = '{Username?.Replace("'", "''")}' OR e.username = '') AND e.sku = p.sku;";
      try
      {
        var reader = Database.ExecuteQuery(query);
        foreach (SqliteDataReader r in reader)
        {
          var column = r.GetOrdinal("tileID");
          var value = r.GetValue(column);
          // Query errors are logged and a partial or empty list is returned instead of throwing.
          if (value != null) purchasedIds.Add(r.GetInt64(column));
        }
      }
      catch (Exception e)
      {
        Logger.Error(e, $"SQL ERROR ({TableName}->GetPurchasedTiles())");
      }
      return purchasedIds;
    }

    public override void MergeUpdate(DBCollection<Entitlement> UpdatedModel)
    {
      try
      {
        // A sync failure is swallowed here; unsynced purchases are then revalidated against the
        // store.
        base.MergeUpdate(UpdatedModel);
      }
      catch (Exception)
      {
        // If we fail to sync, validate purchases
        ValidateUnsyncedPurchases();
      }
    }
  }
}
