/*
 * Shows a tile's linked web page by making the view itself the web view and pointing its source at
 * the tile's URL. The title and toolbar flags are read from DisplayedTile on every access, so they
 * follow whatever tile it holds at that moment.
 */
using System.Threading.Tasks;
using System.Web;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using HybridWebView = LordeBex.ViewModels.CustomModels.HybridWebView;

namespace GalreBex
{
    public class BrowserView : HybridWebView,
                               ITileView, IHybridWebViewContainer
    {
        public string TileAction => "APPBROWSER";
        public HybridWebView WebView => this;
        public string DisplayTitle => this.DisplayedTile.DisplayTitle;
        public bool ShowFavouriteTool => this.DisplayedTile.enableFavouriteTool;
        public bool ShowNavBar => this.DisplayedTile.enableNavBar;
        public bool RefreshEnabled => this.DisplayedTile.enablePullToRefresh;

        public BrowserView (Tile tile)
        {
            this.DisplayedTile = tile;

            this.BackgroundColor = Colors.Transparent;
            this.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.VerticalOptions = LayoutOptions.FillAndExpand;
            this.Margin = new Thickness(0, 0, 0, 0);

            this.Refresh(tile);
        }

        /// <summary>
        /// A null tile or a null linkedUrl gives an empty URL instead of throwing. The returned
        /// task is the inherited LoadTask rather than a new one.
        /// </summary>
        public Task Refresh(Tile newTile)
        {
            this.WebView.Source = new UrlWebViewSource() {
                Url = newTile?.linkedUrl ?? "",
            };

            return LoadTask;
        }
    }

    
}
