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

            var Title = "Search Favourites";
        
            TileNavigator += (Tile t) => t;
            SearchableField += (Tile t) => t.SearchString;
            
            InitializeView(Title);
		}

		protected override IEnumerable<Tile> GetRefreshContent()
		{
			// Favourites are sorted by display title.
			return App.model.GetFavouriteTiles().OrderBy(o=>o.DisplayTitle);
		}
	}
}
