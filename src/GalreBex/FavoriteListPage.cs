using System.Linq;
using System.Runtime.CompilerServices;

namespace GalreBex
{
	public sealed class FavoriteListPage : ListPage<Tile>
	{
		public FavoriteListPage() : base("Favourites", rowHeight: 80)
		{
            // Set before InitializeView, which copies the template into the list view.
            dataTemplate = new DataTemplate(typeof(FavListViewCell));

            var SearchPlaceholder = "Search Favourites";
        
            TileNavigator += (Tile t) => t;
            SearchableField += (Tile t) => t.SearchString;
            
            InitializeView(SearchPlaceholder);
		}

		protected override IEnumerable<Tile> GetRefreshContent()
		{
			// Favourites of tiles that no longer exist are left out; the rest are sorted by display title.
			return App.model.GetFavouriteTiles().Where(t => t != null).OrderBy(o=>o.DisplayTitle);
		}
	}
}
