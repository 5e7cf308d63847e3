/*
 * Shows the tiles from App.model.GetNewestTiles as a searchable list, matched on each tile's
 * SearchString, and opens the tile itself when a row is picked.
 */
namespace GalreBex
{
    public sealed class NewestListPage : ListPage<Tile>
    {
        public NewestListPage() : base("Newest", rowHeight: 80)
        {
            dataTemplate = new DataTemplate(typeof(ListViewCell));

            var SearchPlaceholder = "Search Newest";
            TileNavigator += (Tile t) => t;
            SearchableField += (Tile t) => t.SearchString;
            
            // InitializeView runs after dataTemplate and both delegates are set because it reads
            // them.
            InitializeView(SearchPlaceholder);
        }

        protected override IEnumerable<Tile> GetRefreshContent()
        {
            return App.model.GetNewestTiles();
        }
    }
}
