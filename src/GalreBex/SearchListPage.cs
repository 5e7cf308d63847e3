/*
 * Lists searchable tiles from App.model in rows of 80 and filters on each tile's SearchString;
 * each tile navigates to itself.
 */
namespace GalreBex
{
    public sealed class SearchListPage : ListPage<Tile>
    {
        public SearchListPage() : base("Search", rowHeight: 80)
        {
            dataTemplate = new DataTemplate(typeof(ListViewCell));
            var SearchPlaceholder = "Search Content";
            TileNavigator = tile => tile;
            SearchableField = tile => tile.SearchString;

            InitializeView(SearchPlaceholder, false);
        }

        public override void FilterLocations(string filter)
        {
            listView.BeginRefresh();

            // A blank or whitespace-only query empties the list instead of showing every tile; any
            // other query is narrowed by FilterList.
            if (string.IsNullOrWhiteSpace(filter))
                listView.ItemsSource = null;
            else
                FilterList(filter);

            listView.EndRefresh();
        }

        protected override IEnumerable<Tile> GetRefreshContent() => App.model.GetSearchableTiles();
    }
}
