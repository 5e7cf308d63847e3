/*
 * StageTile rows link a parent stage to its child tiles in sortOrder, and the cache is indexed by
 * parentStageID. Incoming merges that delete rows also invalidate the stages' child lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace GalreBex
{
  [XmlRoot("stageTileList")]
  public class StageTileManager : DBCollection<StageTile>
  {
    [XmlElement("stageTile")] public override List<StageTile> ObjectsToLoad { get; set; }
    [XmlElement("stageTileIDToDelete")] public override List<long> ObjectIDsToDelete { get; set; }

    public StageTileManager()
    {
      // Initialize cache lookup with general index
      Cache.CreateNonUniqueCache(nameof(StageTile.parentStageID));
    }

    public List<StageTile> GetStageChildren(long stageID)
    {
      // Children are read in ascending sortOrder, and their tiles are then fetched in one batch.
      // The tile list returned by that fetch is not used here.
      var query = $"SELECT * FROM {TableName} WHERE parentStageID = {stageID} ORDER BY sortOrder ASC";
      var stageTiles = RunQuery(query);
      var tileIDs = stageTiles.Select(st => st.childTileID);
      App.model.Tiles.GetObjectListByIDs(tileIDs);

      return stageTiles;
    }

    public override void MergeUpdate(DBCollection<StageTile> UpdatedModel = null)
    {
      // Any deletion in an update clears every cached stage's Children before the merge. When
      // App.model is null, the reset is skipped.
      if (UpdatedModel != null && UpdatedModel.ObjectIDsToDelete.Count > 0)
        App.model?.Stages.ResetChildLists();
      base.MergeUpdate(UpdatedModel);
    }
  }
}
