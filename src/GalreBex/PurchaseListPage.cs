/*
 * Lists the tiles from App.model.GetPurchasedTiles, searchable by SearchString, and adds
 * pull-to-refresh to reload them.
 */
namespace GalreBex
{
    public sealed class PurchaseListPage : ListPage<Tile>
    {
        public PurchaseListPage() : base("Purchases", 80)
        {
            dataTemplate = new DataTemplate(typeof(ListViewCell));
            var SearchPlaceholder = "Search Purchases";
            TileNavigator += (Tile t) => t;
            SearchableField += (Tile t) => t.SearchString;
            
            // Passing false leaves ItemsSource unset here, and BuildListCollection fills it when
            // the page appears or is refreshed.
            InitializeView(SearchPlaceholder,false);
            
           
            listView.IsPullToRefreshEnabled = true;
            listView.RefreshCommand = new Command(async () =>
            {
                // After the reload, IsRefreshing is cleared to stop the pull indicator.
                BuildListCollection();
                listView.IsRefreshing = false;
            });
        }

        protected override IEnumerable<Tile> GetRefreshContent()
        {
            return App.model.GetPurchasedTiles();
        }

        private async void TriggerRestore()
        {

        }
    }
}
