/*
 * Keeps annotations in a collection indexed by tile UUID and exchanges them with a server through
 * XML and with page script through JSON. Outgoing XML reads the unsynced and deleted sets, while
 * incoming XML fills the load lists. JSON coming back from the page is merged record by record,
 * and GetAnnotationInjection turns a tile's annotations back into script that reloads them into
 * page storage.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalreBex;

[XmlRoot("annotationList")]
public class AnnotationManager : MutableDBCollection<Annotation>
{
    /// <summary>
    /// The getter sends only unsynced annotations; a null value from the deserializer becomes an
    /// empty list rather than null.
    /// </summary>
    [XmlElement("annotation")]
    public Annotation[] _ObjectsToLoad
    {
        get => GetUnsyncedObjects().ToArray();
        set => ObjectsToLoad = value?.ToList() ?? new List<Annotation>();
    }

    [XmlElement("annotationIDToDelete")]
    public long[] _ObjectIDsToDelete
    {
        get => GetDeletedObjectIDs().ToArray();
        set => ObjectIDsToDelete = value?.ToList() ?? new List<long>();
    }

    public AnnotationManager()
    {
        // The non-unique tileUUID index must exist before the lookups below, which all read it.
        Cache.CreateNonUniqueCache("tileUUID");
    }

    public IEnumerable<string> GetAnnotatedTileUUIDs()
    {
        return Cache.GetObjectCache("tileUUID").Select(kvp => (string)kvp.Key);
    }

    public HashSet<Annotation> GetAnnotationsForTile(Tile tile)
    {
        return GetAnnotationsByTileUUID(tile.uuid);
    }
    public HashSet<Annotation> GetAnnotationsByTileUUID(string tileUUID)
    {
        return Cache.GetFilteredCache("tileUUID", tileUUID);
    }
    public void Delete(object anno)
    {
        // Accepts either an annotation or its ID; anything that is not an Annotation is looked up
        // by ID.
        var annotation = anno as Annotation;
        if (annotation is null)
        {
            annotation = GetObjectByID(anno, false);
        }
        DeleteObject(annotation);
    }

    public void SaveFromJS(string jsonString)
    {
        try
        {
            JObject list = JObject.Parse(jsonString);
            foreach (string key in list.Properties().Select(p => p.Name).ToList())
            {
                // Each property value of the JSON object is one annotation: deleted ones are
                // removed, unknown IDs are inserted and cached, and known ones are merged keeping
                // the stored creation time.
                var a = new Annotation(list[key]);
                var dbAnno = GetObjectByID(a.ID, true);
                if (a.deleted)
                    DeleteObject(dbAnno);
                else if (dbAnno is null)
                {
                    SaveRecord(a);
                    CacheObject(a);
                }
                else
                {
                    a.dateTimeCreated = dbAnno.dateTimeCreated;
                    dbAnno.MergeUpdate(a);
                }

            }
        }
        catch (Exception e)
        {
            // Parse or merge failures are only logged; annotations handled before the failure stay
            // applied.
            Logger.Debug(e, "DEBUG");
        }
    }

    public string GetAnnotationInjection(Tile tile)
    {
        string annotation = "";
        if (AppSettings.NotesEnabled)
        {
            var annotations = tile.Annotations;
            // Stored annotations are purged first, so a tile with none still clears stale ones;
            // with notes disabled the result is an empty string.
            annotation = "try{ customStorage.purgeWithFilter('annotator.offline/annotation.'); }catch(e){};";
            if ( annotations != null && annotations.Any())
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(new { annotations = annotations.ToDictionary(x => x.KeyName, x => x.json) });
                annotation += "try{ var annotationJson = " + json + ";" +
                "var keys = Object.keys(annotationJson.annotations);" +
                "for (var i = 0; i < keys.length; i++){" +
                "  customStorage.setItem(keys[i], annotationJson.annotations[keys[i]]);" +
                "}" +
                "}catch(e){};";
            }
        }
        return annotation;
    }
}
