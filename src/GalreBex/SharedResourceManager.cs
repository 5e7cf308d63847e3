/*
 * Indexes SharedResource records by parentID in a non-unique cache, so all children of a resource
 * come from one cache lookup. The Resource overload simply forwards the resource's ID, so both
 * overloads return the same set for the same resource.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GalreBex
{
  [XmlRoot("sharedResourceList")]
  public class SharedResourceManager : DBCollection<SharedResource>
  {
    [XmlElement("sharedResource")] public override List<SharedResource> ObjectsToLoad { get; set; }
    [XmlElement("sharedResourceIDToDelete")] public override List<long> ObjectIDsToDelete { get; set; }

    public SharedResourceManager()
    {
      // Initialize cache lookup with parentID
      Cache.CreateNonUniqueCache(nameof(SharedResource.parentID));
    }

    public IEnumerable<SharedResource> GetChildResources(long resourceID)
    {
      // Get all shared resources whose parent is the given resource
      return Cache.GetFilteredCache(nameof(SharedResource.parentID), resourceID);
    }

    public IEnumerable<SharedResource> GetChildResources(Resource resource)
    {
      return GetChildResources(resource.ID);
    }
  }
}
