/*
 * Builds the sign-in page. Create uses the given tile or, failing that, the tile of the side-menu
 * item whose enumText is "SIGN_IN". An app-instruction tile is executed and yields null instead of
 * a page. Any other tile with a positive ID gets a page that reuses the content of a TilePage
 * built for it. Without such a tile, the page shows a locally generated login HTML view.
 */
using HybridWebView = LordeBex.ViewModels.CustomModels.HybridWebView;

namespace GalreBex;

public class WebLoginPage : Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// Unwraps the menu item's tile; a null item falls through to the SIGN_IN lookup.
    /// </summary>
    public static Task<Microsoft.Maui.Controls.ContentPage> Create(SideMenu? menuItem) => Create(menuItem?.Tile);
    public static async Task<Microsoft.Maui.Controls.ContentPage> Create(Tile loginTile = null)
    {
        if (loginTile == null)
        {
            var item = App.model.SideMenuItems.GetAllObjects().FirstOrDefault(sm => sm.enumText == "SIGN_IN");
            loginTile = item?.Tile;
        }

        // A tile ID of 0 or less counts as no login tile.
        if (loginTile != null && loginTile.tileID > 0)
        {
            if (loginTile.tileAction == "APPINSTRUCTION")
            {
                await ApplicationAPI.ExecuteAppInstruction(loginTile);
                // Callers receive null here and get no page to show.
                return null;
            }

            return new WebLoginPage(await TilePage.Create(loginTile));
        }

        return new WebLoginPage();
    }

    WebLoginPage(TilePage tilePage = null)
    {
        // The title is empty when there is no tile page or the tile hides its title from the
        // navbar.
        Title = tilePage == null || tilePage.DisplayedTile.hideTitleFromNavbar ? "" : tilePage.DisplayedTile.DisplayTitle;
        Microsoft.Maui.Controls.NavigationPage.SetBackButtonTitle(this, "");
        Microsoft.Maui.Controls.NavigationPage.SetHasNavigationBar(this, true);

        // Without a tile, a bare web view renders the generated login HTML with bouncing off.
        if (tilePage == null)
            Content = new HybridWebView()
            {
                Bounces = false,
                HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand,
                VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand,
                Margin = new Microsoft.Maui.Thickness(0, 0, 0, 0),
                Source = new Microsoft.Maui.Controls.HtmlWebViewSource { Html = new LordeBex.ViewModels.CSHTML.LoginView().GenerateString() }
            };
        else
            Content = tilePage.Content;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Each appearance, not just the first, is reported for navigation tracking.
        NavHelper.TrackNavigation(this);
    }
}
