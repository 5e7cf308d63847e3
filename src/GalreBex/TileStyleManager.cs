/*
 * Stores tile styles along with a built-in default whose CSS class is defaultTileStyle. A lookup
 * that finds nothing falls back to the style named by App.model.Defaults.defaultTileStyleID, in
 * the same way as StageStyleManager.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GalreBex
{
  [XmlRoot("tileStyleList")]
  public class TileStyleManager : DBCollection<TileStyle>
  {
    [XmlElement("tileStyle")] public override List<TileStyle> ObjectsToLoad { get; set; }
    [XmlElement("tileStyleIDToDelete")] public override List<long> ObjectIDsToDelete { get; set; }

    public TileStyleManager()
    {
      // The ${P} tokens are literal text, because this string is not interpolated, and nothing in
      // this class replaces them.
      SetDefaultRecord(new TileStyle
      {
        cssClassName = "defaultTileStyle",
        cssBlock = ".defaultTileStyle { height: calc((50vw - ${P}vw) + 2 * (${P}vw - ${P}vw));} .defaultTileStyle.tile { background-color: #32D0D1; padding: 1%; } .defaultTileStyle .heading { color: #0D0E1F; font-weight: bold; display: block; font-size: calc((0.4vw / 12 * 12) * 11); top: 5%; left: 5%; font-family: futura, arial; padding: 1%; background-color: transparent; text-align: left; } .defaultTileStyle .description{ color: #000000; font-weight: 100; display: block; font-size: calc((0.4vw / 12 * 12) * 7); top: 76%; left: 5%; font-family: arial; padding: 1%; background-color: transparent; text-align: left; } .defaultTileStyle .thumb{ top: 25%; left: 0; right: 0; display: block; max-width: 100%; height: 50%; padding: 0; box-shadow: none; background-color: transparent; border: none; border-radius: 0px; transition: none; }",
        dateTimeCreated = "1970-01-01 00:00:00",
        dateTimeModified = "1970-01-01 00:00:00",
      });
    }

    /// <summary>
    /// A null from the first lookup, including one allowed by ignoreMissingObject, triggers a
    /// second lookup of the configured default ID. That second lookup uses the base class's default
    /// missing-object handling.
    /// </summary>
    public override TileStyle GetObjectByID(object objectID, bool ignoreMissingObject = false)
    {
      // in the event that no record is found, we return the inbuilt default
      return base.GetObjectByID(objectID, ignoreMissingObject) ??
             base.GetObjectByID(App.model.Defaults.defaultTileStyleID);
    }
  }
}
