namespace GalreBex
{
    public sealed class RecentListPage : ListPage<Tile>
    {
        /// <summary>
        /// Rows of 80; the last argument to InitializeView differs from the search page, which
        /// passes false.
        /// </summary>
        public RecentListPage() : base(title: "Recent", rowHeight: 80)
        {
            dataTemplate = new DataTemplate(typeof(RecentListViewCell));
            var SearchPlaceholder = "Search Recent";
            TileNavigator = tile => tile;
            SearchableField = tile => tile.SearchString;

            InitializeView(SearchPlaceholder, true);
        }

        protected override IEnumerable<Tile> GetRefreshContent() => App.model.GetRecentTiles();
    }
}
