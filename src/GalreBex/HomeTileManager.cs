/*
 * Serves home tiles in priorityOrder and picks the first one the user is entitled to, falling back
 * to tile 0.
 */
#nullable enable
using System.Xml.Serialization;

namespace GalreBex;

[XmlRoot("homeTileList")]
public class HomeTileManager : DBCollection<HomeTile>
{
    [XmlElement("homeTile")]
    public override List<HomeTile> ObjectsToLoad { get; set; }

    [XmlElement("homeTileIDToDelete")]
    public override List<long> ObjectIDsToDelete { get; set; }

    /// <summary>
    /// The ordered query is built on first use and cleared only when a merge carries deletions;
    /// other merges keep it.
    /// </summary>
    private IOrderedEnumerable<HomeTile> _OrderedHomeTiles = null;
    private IOrderedEnumerable<HomeTile> OrderedHomeTiles
    {
        get
        {
            if (_OrderedHomeTiles == null)
            {
                _OrderedHomeTiles = GetAllObjects().OrderBy(ht => ht.priorityOrder);
            }

            return _OrderedHomeTiles;
        }
    }
    public IEnumerable<Tile> GetAllHomeTiles()
    {
        return OrderedHomeTiles.Select(ht => ht.Tile);
    }
    public Tile GetHomeTile()
    {
        // Example: priorities 1 (not entitled) and 2 (entitled) yield the tile of priority 2.
        return OrderedHomeTiles.FirstOrDefault(ht => ht.IsEntitled)?.Tile ?? App.model.GetTileByID(0, false);
    }

    public override void MergeUpdate(DBCollection<HomeTile>? UpdatedModel = null)
    {
        if (UpdatedModel != null && UpdatedModel.ObjectIDsToDelete.Count > 0)
        {
            _OrderedHomeTiles = null;
        }
        base.MergeUpdate(UpdatedModel);
    }
}
