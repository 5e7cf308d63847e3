/*
 * Draws one side-menu row and, on tap, hides the menu before navigating to the page its kind
 * names. Open catches and logs every failure, so a tap never throws out of the command.
 */
namespace GalreBex.ViewModels.Cells
{
    /// <summary>
    /// One side-menu entry: its icon and text. A tap hides the side menu and opens what enumText names.
    /// </summary>
    public class MenuCell : Grid
    {
        /// <summary>
        /// The entry this row shows. Open reads its enumText and Tile, and passes the entry itself
        /// for sign-in.
        /// </summary>
        public SideMenu MenuItem { get; }

        public MenuCell(SideMenu menuItem)
        {
            MenuItem = menuItem;
            Padding = new Thickness(20, 10);
            ColumnSpacing = 15;
            // Column 0 sizes to the 30-unit icon; column 1 takes the remaining width for the text.
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            // A downloaded icon file wins, then the bundled asset named by iconName. With neither,
            // the image has no source.
            var icon = menuItem.IconResource?.IsDownloaded == true ? menuItem.IconResource.FilePath
                : string.IsNullOrEmpty(menuItem.iconName) ? null : AppSettings.AssetPath + menuItem.iconName;
            // Added without a column, so it lands in column 0.
            this.Add(new MenuImage { Source = icon == null ? null : ImageSource.FromFile(icon), ForegroundColor = App.model.Colors.MenuText, WidthRequest = 30, HeightRequest = 30, VerticalOptions = LayoutOptions.Center });
            this.Add(new Label
            {
                Text = menuItem.displayText,
                TextColor = App.model.Colors.MenuText,
                FontFamily = AppSettings.defaultFont,
                FontSize = 18,
                VerticalTextAlignment = TextAlignment.Center
            }, 1);

            GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await Open()) });
        }

        /// <summary>
        /// Tile and login pages are built off the UI thread, as building them waits on it.
        /// </summary>
        public async Task Open()
        {
            try
            {
                // Hiding completes first. If it fails, navigation is skipped and the failure is
                // logged.
                await NavHelper.HideSideMenu();
                switch (MenuItem.enumText)
                {
                    case "NAVTO":
                        // Here NavHelper.NavTo itself runs on a worker thread. SIGN_IN instead
                        // builds the page there and navigates from the calling thread.
                        await Task.Run(() => NavHelper.NavTo(MenuItem.Tile));
                        break;
                    case "SIGN_IN":
                        NavHelper.NavTo(await Task.Run(() => WebLoginPage.Create(MenuItem)));
                        break;
                    case "NOTES": NavHelper.NavTo(new NotesListPage()); break;
                    case "DOWNLOADS": NavHelper.NavTo(new DownloadListPage()); break;
                    case "PURCHASES": NavHelper.NavTo(new PurchaseListPage()); break;
                    case "RECENT": NavHelper.NavTo(new RecentListPage()); break;
                    case "FAVOURITES": NavHelper.NavTo(new FavoriteListPage()); break;
                    case "NEWEST": NavHelper.NavTo(new NewestListPage()); break;
                    case "SEARCH": NavHelper.NavTo(new SearchListPage()); break;
                    case "SETTINGS": NavHelper.NavTo(new SettingsPage()); break;
                    case "PREFLIGHT_LOGIN": NavHelper.NavTo(new PreFlightLoginPage()); break;
                    case "DEVELOPER": NavHelper.NavTo(new DeveloperPage()); break;
                    // An unmatched kind is only logged; nothing opens.
                    default:
                        Logger.Information("MenuCell: no page for menu kind " + MenuItem.enumText);
                        break;
                }
            }
            catch (Exception e)
            {
                // Logged with the menu kind, so the failing entry can be found.
                Logger.Error(e, "MenuCell -> Open(): " + MenuItem.enumText);
            }
        }
    }
}
