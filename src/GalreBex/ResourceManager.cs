/*
 * Manages Resource records for files under AppSettings.ResourceLibraryPath, and the constructor
 * creates that folder if it is absent. A local file is found by hashing its name to an ID and
 * probing upward. CreateResourceFromURL, SaveLocalResource and DeleteLocalResource all begin with
 * that lookup. Deletion goes through DeleteFromTable, which removes the file before the row.
 */
using System.Linq;
using System.Xml.Serialization;

namespace GalreBex
{
  [XmlRoot("resourceList")]
  public class ResourceManager : DBCollection<Resource>
  {
    [XmlElement("resource")] public override System.Collections.Generic.List<Resource> ObjectsToLoad { get; set; }
    [XmlElement("resourceIDToDelete")] public override System.Collections.Generic.List<long> ObjectIDsToDelete { get; set; }

    public ResourceManager()
    {
      // Initialize cache lookup with general index
      Cache.CreateUniqueCache(nameof(Resource.resourceUUID));

      if (!System.IO.Directory.Exists(AppSettings.ResourceLibraryPath))
        System.IO.Directory.CreateDirectory(AppSettings.ResourceLibraryPath);
    }

    public System.Collections.Generic.List<Resource> GetRequiredResources()
    {
      return RunQuery($"SELECT * FROM {TableName} WHERE {nameof(Resource.required)} = 1;");
    }

    public Resource GetLocalResource(string fileName, bool ignoreMissingObject = false)
    {
      // Generate a resource id from the filename
      var localResourceID = HashingUtil.HashToLong(fileName, 1000000000, 0);
      // Hash collisions are resolved by probing: if the ID holds a resource with a different
      // fileName, the next ID up is tried. For example, if ID n belongs to another file, n+1 is
      // checked, and so on until an empty ID or the matching name is found.
      var resource = App.model.Resources.GetObjectByID(localResourceID, true);
      // Iterate through the ids until we find our file name
      while (resource != null && resource.fileName != fileName)
      {
        localResourceID++;
        resource = App.model.Resources.GetObjectByID(localResourceID, true);
      }

      // A missing file throws FileNotFoundException unless ignoreMissingObject is set, in which
      // case null is returned.
      if (resource == null && !ignoreMissingObject)
        throw new System.IO.FileNotFoundException($"ERROR: There is no file with the name: {fileName}");

      return resource;
    }

    public async System.Threading.Tasks.Task<Resource> CreateResourceFromURL(string fileName, string url, bool overwrite)
    {
      var resource = GetLocalResource(fileName, true);
      var newRes = false;

      // newRes records that this call put the resource in the cache, so that a failed download can
      // take it out again.
      if (resource == null)
      {
        resource = new Resource(fileName, "");
        CacheObject(resource);
        newRes = true;
      }

      // The non-short-circuit | evaluates both operands. A download happens when the file is not
      // yet downloaded or when overwrite is set.
      if (!resource.IsDownloaded | overwrite)
      {
        try
        {
          var dataFileName = resource.FilePath;

          // The whole body is downloaded into memory before being written, and an existing file is
          // truncated only once the download has succeeded.
          using (var downloader = new System.Net.WebClient()) // Handle http or https depending on url
          using (var dataStream = new System.IO.MemoryStream(downloader.DownloadData(url)))
          using (var writeDataStream = new System.IO.FileStream(dataFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 16384, true))
          {
            await dataStream.CopyToAsync(writeDataStream);
            // Both byte counters are set to the length of the written file.
            resource.bites = writeDataStream.Length;
            resource.TotalBitesDownloaded = resource.bites;
          }

          SaveRecord(resource);
        }
        catch (System.Exception)
        {
          // On failure, only a resource created by this call is removed from the cache, and the
          // exception is always rethrown to the caller.
          if (newRes)
            RemoveCachedObject(resource);
          throw;
        }
      }
      return resource;
    }

    public void SaveLocalResource(string fileName, string contents, bool overwrite)
    {
      var resource = GetLocalResource(fileName, true);

      // A new file is saved and then cached. An existing file is rewritten only when overwrite is
      // set; otherwise an exception is thrown.
      if (resource == null)
      {
        var localResource = new Resource(fileName, contents);
        SaveRecord(localResource);
        CacheObject(localResource);
      }
      else if (overwrite)
      {
        resource.Write(contents);
        SaveRecord(resource);
      }
      else
      {
        throw new System.Exception($"ERROR: The file {fileName} is already created. Need to specify overwrite flag.");
      }
    }

    public void DeleteLocalResource(string fileName)
    {
      var resource = GetLocalResource(fileName, true);
      // Only resources with localResource set are deleted; other resources and unknown names are
      // ignored.
      if (resource != null && resource.localResource)
        DeleteFromTable(resource.ID);
    }

    public void CancelAllDownloads()
    {
      PriorityTaskQueue.CancelAll();
    }

    public override void DeleteFromTable(long rowID)
    {
      // An unknown rowID does nothing. Otherwise the file is removed through DeleteResource before
      // the base class deletes the row.
      var res = GetObjectByID(rowID, true);
      if (res != null)
      {
        res.DeleteResource();
        base.DeleteFromTable(rowID);
      }
    }
  }
}
