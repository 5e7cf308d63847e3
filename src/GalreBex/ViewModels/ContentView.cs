/*
 * Shows a tile's linked content in a hybrid web view and exposes the tile's flags through the
 * tile-view interface. The constructor and Refresh both point the view at the content's file path.
 */
using HybridWebView = LordeBex.ViewModels.CustomModels.HybridWebView;

namespace GalreBex.ViewModels;

public class ContentView : HybridWebView, ITileView, IHybridWebViewContainer
{
    private Content DisplayedContent;

    public string TileAction => TileActionType.LINKTOCONTENT.ToString();

    public HybridWebView WebView => this;

    public string DisplayTitle => DisplayedTile.DisplayTitle;

    public bool ShowFavouriteTool => DisplayedTile.enableFavouriteTool;

    public bool ShowNavBar => DisplayedTile.enableNavBar;

    public bool RefreshEnabled => DisplayedTile.enablePullToRefresh;

    public ContentView(Tile tile)
    {
        HorizontalOptions = LayoutOptions.FillAndExpand;
        VerticalOptions = LayoutOptions.FillAndExpand;
        Margin = new Thickness(0, 0, 0, 0);

        DisplayedTile = tile;

        Refresh(tile);
    }

    public Task Refresh(Tile newTile)
    {
        DisplayedTile = newTile;
        DisplayedContent = newTile.LinkedContent;
        // Uri and Source both take the content's file path. The returned task is the base view's
        // LoadTask.
        Uri = DisplayedContent.FilePath;

        Source = new UrlWebViewSource()
        {
            Url = DisplayedContent.FilePath,
        };

        return LoadTask;
    }
}
