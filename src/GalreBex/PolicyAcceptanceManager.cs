using System;
using System.Linq;
using System.Xml.Serialization;

namespace GalreBex
{
  /// <summary>
  /// Synced as XML; only unsynced acceptances and deleted IDs are written out.
  /// </summary>
  [XmlRoot("policyAcceptanceList")]
  public class PolicyAcceptanceManager : MutableDBCollection<PolicyAcceptance>
  {
    [XmlElement("policyAcceptance")] public PolicyAcceptance[] _ObjectsToLoad { get => GetUnsyncedObjects().ToArray(); set => ObjectsToLoad = value?.ToList() ?? new System.Collections.Generic.List<PolicyAcceptance>(); }
    [XmlElement("policyAcceptanceIDToDelete")] public long[] _ObjectIDsToDelete { get => GetDeletedObjectIDs().ToArray(); set => ObjectIDsToDelete = value?.ToList() ?? new System.Collections.Generic.List<long>(); }

    public PolicyAcceptanceManager()
    {
      // Initialize cache lookup for tile
      Cache.CreateNonUniqueCache(nameof(PolicyAcceptance.tileUUID));
    }

    public PolicyAcceptance GetPolicyAcceptanceForTile(Tile tile)
    {
      // Look through all policies and find one that matches this tile... Returning null policy is possible
      var policies = Cache.GetFilteredCache(nameof(PolicyAcceptance.tileUUID), tile.uuid);

      // Acceptances for the tile by other usernames are ignored.
      if (policies.Any())
        foreach (var policy in policies)
          if (policy.username == Username) return policy;

      return null;
    }

    public bool IsAccepted(Tile policyTile)
    {
      var policy = GetPolicyAcceptanceForTile(policyTile);

      // Policy acceptance exists for this tile
      return policy != null;
    }

    public PolicyAcceptance AcceptPolicyTile(Tile policyTile)
    {
      // Only policy-link tiles can be accepted; any other tile throws.
      if (policyTile.tileAction == TileAction.LINKTOPOLICY)
      {
        var policyAcceptance = GetPolicyAcceptanceForTile(policyTile);

        if (policyAcceptance == null)
        {
          // Note that username cannot be empty before calling this method since we can't attribute the policy acceptance to the user
          policyAcceptance = new PolicyAcceptance(policyTile);
          // An existing acceptance is returned unchanged, so accepting twice stores one record.
          // Caching reads its ID first, so the saved row holds that ID rather than 0.
          CacheObject(policyAcceptance);
          SaveRecord(policyAcceptance);
        }

        return policyAcceptance;
      }
      else
      {
        throw new System.ArgumentException($"PolicyAcceptanceManager -> AcceptPolicyTile(uuid = '{policyTile.uuid}'): There is no policy associated with this tile.");
      }
    }
  }
}
