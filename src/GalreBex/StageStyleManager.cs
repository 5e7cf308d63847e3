/*
 * Stores stage styles along with a built-in default record: a white background, 0.5 tile spacing
 * and both orientations. Lookups that find nothing fall back to the default stage style.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GalreBex
{
  [XmlRoot("stageStyleList")]
  public class StageStyleManager : DBCollection<StageStyle>
  {
    [XmlElement("stageStyle")] public override List<StageStyle> ObjectsToLoad { get; set; }
    [XmlElement("stageStyleIDToDelete")] public override List<long> ObjectIDsToDelete { get; set; }

    public StageStyleManager()
    {
      SetDefaultRecord(new StageStyle
      {
        cssBlock = "body { background-color: #FFFFFF; } .cellSpacing { padding: 0.5vw; } .container { padding: 0.5vw; }",
        tileSpacing = 0.5,
        stageOrientation = StageOrientation.BOTH,
        spinnerBackgroundColour = "#FFFFFF",
        dateTimeCreated = "1970-01-01 00:00:00",
        dateTimeModified = "1970-01-01 00:00:00",
      });
    }

    /// <summary>
    /// Any null from the first lookup, including one allowed by ignoreMissingObject, triggers a
    /// second lookup of App.model.Defaults.defaultStageStyleID. That second call uses the default
    /// missing-object handling.
    /// </summary>
    public override StageStyle GetObjectByID(object objectID, bool ignoreMissingObject = false)
    {
      // in the event that no record is found, we return the inbuilt default
      return base.GetObjectByID(objectID, ignoreMissingObject) ??
             base.GetObjectByID(App.model.Defaults.defaultStageStyleID);
    }
  }
}
