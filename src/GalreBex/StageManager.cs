using System.Collections.Generic;
using System.Xml.Serialization;

namespace GalreBex
{
  [XmlRoot("stageList")]
  public class StageManager : DBCollection<Stage>
  {
    [XmlElement("stage")] public override List<Stage> ObjectsToLoad { get; set; }
    [XmlElement("stageIDToDelete")] public override List<long> ObjectIDsToDelete { get; set; }

    /// <summary>
    /// A default stage stands in until real stages load.
    /// </summary>
    public StageManager()
    {
      // Create a default stage record to display while the app is loading
      SetDefaultRecord(new Stage
      {
        title = "No Stage",
        openTo = StageDestinationType.CONTENTVIEW,
        dateTimeCreated = "1970-01-01 00:00:00",
        dateTimeModified = "1970-01-01 00:00:00",
      });
    }
    /// <summary>
    /// Setting Children to null marks cached child lists as stale so they are rebuilt.
    /// </summary>
    public void ResetChildLists()
    {
      // highlights that stageTile child lists have likely been invalidated
      foreach (var cachedStage in Cache.GetCachedObjects())
        cachedStage.Children = null;
    }
  }
}
