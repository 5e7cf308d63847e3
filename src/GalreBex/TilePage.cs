/*
 * Shows one tile in a navigation page. It picks a view from the tile's action string and wraps
 * that view in a pull-to-refresh container. The static Create checks access first and handles
 * actions that need no page, such as opening URIs, starting instructions and showing alerts. Only
 * for page actions does it build the page and await Initialize. Initialize may show a
 * download-progress view first, then installs the action's view through SetInternalContent, which
 * copies the view's title, refresh, favourite and nav-bar flags onto the page. Toolbar and title
 * changes raise a ToolbarButtons property change, and a handler set up in the constructor uses it
 * to re-pad the custom title view.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GalreBex
{
    /// <summary>
    /// The only property name this class raises through its own PropertyChanged event is
    /// ToolbarButtons.
    /// </summary>
    public class TilePage : ContentPage, IBackButtonOverridden, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Replaces the default pop in GoBack when set, and runs only when NavHelper reports that
        /// it can go back.
        /// </summary>
        public Action BackAction { get; set; }

        /// <summary>
        /// Holds the tile while no view exists; once a view is installed, the DisplayedTile getter
        /// reads the view's tile first.
        /// </summary>
        private Tile _DisplayedTile;

        private bool _ShowFavouriteIcon;

        /// <summary>
        /// Holds the last favourite item added; SetNavBarIcons removes it and rebuilds it on each
        /// call.
        /// </summary>
        private ToolbarItem FavouriteTool;

        private ToolbarItem ShareTool;

        private bool _RefreshEnabled = true;

        private bool _ShowNavBar = true;

        /// <summary>
        /// Captured at the start of Initialize; Refresh reloads the tile by this ID for pages that
        /// are not the root.
        /// </summary>
        public long IntendedTileID { get; private set; }

        private LoaderOverlay Loader { get; set; }

        private RefreshView RefreshLayout { get; set; }

        /// <summary>
        /// Set to the newest view before the refresh container wraps it, so InternalContent
        /// resolves to the new view during SetControlStates while RefreshLayout still holds the old
        /// one.
        /// </summary>
        private ITileView PreInternalContent { get; set; }

        /// <summary>
        /// Falls back to the refresh container's content when no view has been set; the explicit
        /// cast requires that content to be an ITileView or null.
        /// </summary>
        private ITileView InternalContent
        {
            get
            {
                var preInternal = PreInternalContent;

                if (preInternal == null)
                {
                    preInternal = (ITileView)RefreshLayout?.Content;
                }

                return preInternal;
            }
        }

        public bool IsFullScreen { get; set; }

        private Grid TitleView { get; set; }

        /// <summary>
        /// The setter writes both the backing field and the current view's tile, so the two stay in
        /// step.
        /// </summary>
        public Tile DisplayedTile
        {
            get { return InternalContent?.DisplayedTile ?? _DisplayedTile; }
            set
            {
                _DisplayedTile = value;

                if (InternalContent != null)
                {
                    InternalContent.DisplayedTile = value;
                }
            }
        }

        /// <summary>
        /// Reports true while no loader exists; the setter dereferences Loader, which only the
        /// tile-taking constructor creates.
        /// </summary>
        public bool IsLoading
        {
            get { return Loader?.IsLoading ?? true; }
            set { Loader.IsLoading = value; }
        }

        /// <summary>
        /// The getter returns false on the root page of the stack, or while no stack exists,
        /// whatever the stored flag says. The setter rebuilds the toolbar icons on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        public bool ShowFavouriteIcon
        {
            get
            {
                if(App.Navigation?.NavigationStack == null || this == App.Navigation.NavigationStack[0])
                {
                    return false;
                }

                return _ShowFavouriteIcon;
            }
            set
            {
                _ShowFavouriteIcon = value;
                SetNavBarIcons();
            }
        }

        /// <summary>
        /// Pushes the value to the refresh container only when it actually changes.
        /// </summary>
        public bool RefreshEnabled
        {
            get { return _RefreshEnabled; }
            set
            {
                if(value != _RefreshEnabled)
                {
                    _RefreshEnabled = value;
                    SetRefreshControl();
                }
            }
        }

        /// <summary>
        /// Updates the navigation bar only when the value actually changes.
        /// </summary>
        public bool ShowNavBar
        {
            get { return _ShowNavBar; }
            set
            {
                if(value != _ShowNavBar)
                {
                    _ShowNavBar = value;
                    SetNavBar();
                }
            }
        }

        /// <summary>
        /// Returns the hosted web view only when the current view is a container that has one;
        /// otherwise null.
        /// </summary>
        public LordeBex.ViewModels.CustomModels.HybridWebView WebView
        {
            get
            {
                if(InternalContent is IHybridWebViewContainer container)
                {
                    return container.WebView;
                }

                return null;
            }
        }

        /// <summary>
        /// Builds a page for the model's home tile.
        /// </summary>
        public static async Task<TilePage> Create()
        {
            return await Create(App.model.GetHomeTile());
        }

        /// <summary>
        /// Returns null when access is denied or when the action is handled without a page, so
        /// callers must check before pushing the result. Only policy tiles, stage tiles, content
        /// tiles with a blob resource and in-app browser URLs produce a page, and that page is
        /// initialized before it is returned.
        /// </summary>
        public static async Task<TilePage> Create(Tile tile)
        {
            TilePage page = null;

            if (CheckTileAccessPermission(tile))
            {
                try
                {
                    switch (tile.tileAction)
                    {
                        case "LINKTOPOLICY":
                        case "LINKTOSTAGE":
                            page = new TilePage(tile);
                            break;
                        case "LINKTOCONTENT":
                            // A content tile without a blob resource gets an alert in place of a
                            // page.
                            if (tile?.LinkedContent?.BlobResource != null)
                            {
                                page = new TilePage(tile);
                            }
                            else
                            {
                                NavHelper.DisplayAlert("Unavailable", "The content you're looking for is not yet available.\nPlease try again later.", "OK");
                            }
                            break;
                        case "APPBROWSER":
                            // A null link becomes empty so the prefix checks below can run; an
                            // empty URL then reaches the connectivity check and gets a page if the
                            // device is online.
                            string url = tile.linkedUrl ?? "";
                            // URIs with these prefixes are handed to the device to open, and no
                            // page is created for them.
                            if (url.StartsWith("mailto", false) || url.StartsWith("tel", false) || url.StartsWith("sms", false) || url.StartsWith("geo", false) || url.StartsWith("maps", false))
                            {
                                Device.OpenUri(new Uri(tile.linkedUrl));
                            }
                            else if (url.StartsWith("/", true))
                            {
                                page = new TilePage(tile);
                            }
                            else if (ApplicationAPI.Communication.IsInternetConnected)
                            {
                                page = new TilePage(tile);
                            }
                            else
                            {
                                NavHelper.DisplayAlert("Internet Required", "This content requires an active internet connection, please check your connection.", "OK");
                            }
                            break;
                        case "APPINSTRUCTION":
                            // The instruction is started on a background task that is not awaited,
                            // so Create returns null right away.
                            _ = Task.Run(() => ApplicationAPI.ExecuteAppInstruction(tile)); // Fire and forget
                            break;
                        case "SYSTEMBROWSERLINK":
                            Device.OpenUri(new Uri(tile.linkedUrl));
                            break;
                        case "NOTHING":
                            break;
                        // Any action not listed above gets an update alert and no page.
                        default:
                            NavHelper.DisplayAlert("Update Required", "It looks like you might need an update before you can access this content. Please update and try again.", "OK");
                            break;
                    }
                }
                catch (UriFormatException)
                {
                    NavHelper.DisplayAlert("Invalid URL", "Unfortunately, we can't navigate to the requested link. Please try again later.", "OK");
                }
                

                // Runs only for a built page, so the caller receives a page that is already
                // initialized.
                if (page != null)
                {
                    await page.Initialize();
                }
            }

            return page;
        }

        /// <summary>
        /// Tiles with an ID below 1 skip all checks. Any other tile needs both the visibility and
        /// the access entitlement. A visible tile locked until sign-in gets a login alert, and
        /// every other denial gets the generic no-permission alert, so each denial shows exactly
        /// one alert.
        /// </summary>
        public static bool CheckTileAccessPermission(Tile tile)
        {
            if (tile.ID < 1)
            {
                return true; // All the entitlement stuff below doesn't apply to generated system tiles (ID == 0)
            }

            if (tile.IsEntitledForVisibility)
            {
                if (tile.IsEntitledForAccess)
                {
                    return true;
                }
                else if (tile.accessType == TileAccessType.VISIBLE_LOCKED_UNTIL_SIGNIN)
                {
                    NavHelper.DisplayAlert("Login Required", "Please login to access this content.", "OK");
                    return false;
                }
            }

            NavHelper.DisplayAlert("No Permission", "Please login to an account with permission to access this content.", "OK");
            return false;
        }

        private TilePage() : base()
        {

        }

        /// <summary>
        /// Only Create calls this constructor. It sets up the tile, colours and loader but no view;
        /// Initialize builds the view.
        /// </summary>
        private TilePage(Tile tile) : this()
        {
            DisplayedTile = tile;

            // An empty title for the back button shown on pages pushed after this one.
            NavigationPage.SetBackButtonTitle(this, "");

            BackgroundColor = App.model.Colors.DefaultBackground;

            Loader = new LoaderOverlay();

            // When the toolbar changes and a title grid exists, sets 65 units of right padding on
            // the title if no items remain, and zero otherwise.
            PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "ToolbarButtons" && TitleView != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (ToolbarItems.Count == 0)
                        {
                            TitleView.Padding = new Thickness(0, 0, 65, 0);
                        }
                        else
                        {
                            TitleView.Padding = new Thickness(0, 0, 0, 0);
                        }
                    });
                }
            };
        }

        /// <summary>
        /// Returns true in both branches, so the platform never handles back itself. At the bottom
        /// of the stack, the user is asked to confirm and the process exits if they agree.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (NavHelper.CanGoBack)
            {
                GoBack();
            }
            else
            {
                // Running the alert on a task lets this override return at once while the blocking
                // alert waits for the answer.
                Task.Run(async () =>
                {
                    if (await NavHelper.DisplayBlockingAlert("Quit", "Really quit?", "Yes", "No"))
                    {
                        Java.Lang.JavaSystem.Exit(0);
                    }
                });
            }

            return true;
        }

        /// <summary>
        /// Order matters here. PreInternalContent is assigned before SetControlStates, so the
        /// controls read the new view's flags. BuildRefreshLayout then reads the RefreshEnabled
        /// value just set, and it replaces the page's BindingContext.
        /// </summary>
        private async Task SetInternalContent(ITileView newContent)
        {
            await Device.RunOnMainThread(() =>
            {
                PreInternalContent = newContent;
                SetControlStates();

                RefreshLayout = BuildRefreshLayout(newContent);
                Content = RefreshLayout;
            });
        }

        /// <summary>
        /// Skipped for in-app browser tiles. While the app is initializing, it waits for the
        /// downloads without showing anything. Otherwise, if downloads are still pending, it
        /// installs a progress view and waits for that view to finish; if downloads are already
        /// complete, neither happens.
        /// </summary>
        private async Task CheckShowLoadPage(Tile tile)
        {
            if (tile.tileAction != "APPBROWSER")
            {
                var progressHandler = new ProgressNotifier(true, tile, tile.GetContentDownloadables());

                if (App.Initializing)
                {
                    await progressHandler;
                }
                else if (!progressHandler.IsCompleted)
                {
                    var loadPage = new ContentLoadPage(progressHandler, tile);

                    await SetInternalContent(loadPage);

                    await loadPage;
                }
            }
        }

        /// <summary>
        /// An ID of 0 marks a generated offline tile: an existing offline view is refreshed, or
        /// else one is installed. For other IDs the view is rebuilt only when the tile's action
        /// differs from the current view's action; a matching view is refreshed in place and the
        /// control states are reapplied. Errors are logged and not rethrown, and the finally block
        /// clears the loading state on every path, including the early return.
        /// </summary>
        protected async Task Initialize()
        {
            try
            {
                IntendedTileID = DisplayedTile.ID;

                if (IntendedTileID == 0)
                {
                    if (InternalContent is OfflineView)
                    {
                        await InternalContent.Refresh(DisplayedTile);
                    }
                    else
                    {
                        await SetInternalContent(new OfflineView());
                    }
                }
                else
                {
                    await CheckShowLoadPage(DisplayedTile);

                    // Comparing actions rather than tiles lets a refresh to a tile of the same
                    // kind reuse the existing view.
                    if (DisplayedTile.tileAction != InternalContent?.TileAction)
                    {
                        // Covers the view swap; the finally block clears it.
                        IsLoading = true;

                        switch (DisplayedTile.tileAction)
                        {
                            case "LINKTOPOLICY":
                                await SetInternalContent(new PolicyView(DisplayedTile));
                                break;
                            case "LINKTOCONTENT":
                                {
                                    var content = DisplayedTile.LinkedContent;

                                    // Missing or not yet downloaded content leaves the page when it is
                                    // shown, otherwise shows the offline view. The return skips the
                                    // accessed date, but the finally block still runs.
                                    if (content == null || !content.BlobResource.IsDownloaded)
                                    {
                                        // Only a page that is actually on the stack goes back; a
                                        // page that is not on it gets the offline view.
                                        if (NavHelper.CanGoBack && NavHelper.NavigationStack.Contains(this))
                                        {
                                            NavHelper.GoBack(true);
                                        }
                                        else
                                        {
                                            await SetInternalContent(new OfflineView());
                                        }
                                        return;
                                    }
                                    else
                                    {
                                        await SetInternalContent(new GalreBex.ViewModels.ContentView(DisplayedTile));
                                    }
                                    break;
                                }
                            case "LINKTOSTAGE":
                                await SetInternalContent(new StageView(DisplayedTile));
                                break;
                            case "APPBROWSER":
                                await SetInternalContent(new BrowserView(DisplayedTile));
                                break;
                            default:
                                // Reached only for an action that has no view here, for example
                                // after Refresh loads a tile whose action has changed. The
                                // exception is logged here and again by the catch below, and is
                                // not rethrown from Initialize.
                                var ex = new Exception("TilePage -> Initialize(): Unhandled TileAction (tileID = " + DisplayedTile.ID + ", action = " + DisplayedTile.tileAction + ")... This code should never be reached.");
                                Logger.Error(ex, "ERROR");
                                throw ex;
                        }

                        // The accessed date and navigation tracking are recorded only when a new
                        // view was built, not when an existing one is refreshed.
                        DisplayedTile.SetAccessedDate();

                        NavHelper.TrackNavigation(this);
                    }
                    else
                    {
                        await InternalContent.Refresh(DisplayedTile);
                        SetControlStates();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while navigating to tile: " + DisplayedTile.ID);
            }
            finally
            { 
                _ = InternalContent?.LoadTask; //NOTE: For some reason, having this in here prevents a crash.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Does nothing while the app is initializing. Tiles with a negative ID are re-initialized
        /// as they are. Otherwise the tile is reloaded, as the home tile on the root page or by
        /// IntendedTileID elsewhere, and it is accepted only while still entitled. A missing or no
        /// longer entitled tile leaves the current view in place and only shows an alert.
        /// </summary>
        public virtual async Task Refresh()
        {
            if (App.Initializing)
            {
                return;
            }

            if (DisplayedTile.ID < 0)
            {
                await Initialize();
            }
            else
            {
                Tile tile = null;

                // The root page tracks whatever the model currently reports as home, not the ID it
                // was created with.
                if (this == App.Navigation.NavigationStack[0])
                {
                    tile = App.model.GetHomeTile();
                }
                else
                {
                    tile = App.model.GetTileByID(IntendedTileID, true);
                }

                if (tile == null)
                {
                    Device.BeginInvokeOnMainThread(() => { DisplayAlert("Removed", "This article has been removed and will no longer be available after leaving the page.\nWe apologize for any inconvenience.", "OK"); });
                }
                else if (tile.IsEntitledForAccess)
                {
                    DisplayedTile = tile;
                    await Initialize();
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() => { DisplayAlert("Expired", "Your access to this article has expired and will no longer be available after leaving the page.", "OK"); });
                }
            }
        }

        /// <summary>
        /// Pull-to-refresh gets an action only for negative IDs; other tiles get a model without a
        /// RefreshAction. The page's BindingContext is replaced by the new model, so any binding on
        /// the page resolves against it from now on.
        /// </summary>
        protected RefreshView BuildRefreshLayout(ITileView view = null)
        {
            var refreshLayout = new RefreshView
            {
                BackgroundColor = App.model.Colors.DefaultBackground,
                RefreshColor = App.model.Colors.RefreshSpinner,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = (View)view
            };

            var pullRefreshModel = new PullToRefreshModel();

            if (DisplayedTile.ID < 0)
            {
                pullRefreshModel.RefreshAction = () => { Refresh().Wait(); };
            }

            this.BindingContext = pullRefreshModel;


            // Binds by name to the model's IsBusy and RefreshCommand, which resolve through the
            // BindingContext set above.
            refreshLayout.SetBinding(RefreshView.IsRefreshingProperty, nameof(PullToRefreshModel.IsBusy));
            refreshLayout.SetBinding(RefreshView.CommandProperty, nameof(PullToRefreshModel.RefreshCommand));

            refreshLayout.RefreshColor = App.model.Colors.RefreshSpinner;
            refreshLayout.BackgroundColor = App.model.Colors.DefaultBackground;

            // Takes the current flag at build time; later changes reach the container through
            // SetRefreshControl.
            refreshLayout.IsRefreshEnabled = RefreshEnabled;

            return refreshLayout;
        }

        #region Internal Control Properties

        /// <summary>
        /// Copies title, refresh, favourite and nav-bar state from the current view. Each setter
        /// schedules its own main-thread work; RefreshEnabled and ShowNavBar do so only when the
        /// value changes.
        /// </summary>
        private void SetControlStates()
        {
            if (DisplayedTile != null)
            {
                SetTitle();
                RefreshEnabled = InternalContent.RefreshEnabled;
                ShowFavouriteIcon = InternalContent.ShowFavouriteTool;
                ShowNavBar = InternalContent.ShowNavBar;
            }
        }

        #endregion

        #region NavBar

        /// <summary>
        /// On the main thread, each item is removed first and added again only when still wanted,
        /// so repeated calls never duplicate it. The heart icon and text follow the tile's
        /// favourite state at call time. The share item appears only while ShareableUrl yields a
        /// value. Each addition raises ToolbarButtons.
        /// </summary>
        protected void SetNavBarIcons()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ToolbarItems.Remove(FavouriteTool);

                if (ShowFavouriteIcon)
                {
                    FavouriteTool = new ToolbarItem
                    {
                        IconImageSource = AppSettings.AssetPath + (DisplayedTile.IsFavourite ? "hearton.png" : "heartoff.png"),
                        Text = DisplayedTile.IsFavourite ? "favOn" : "favOff",
                        Order = ToolbarItemOrder.Primary,
                        Priority = 1,
                        Command = new Command(TriggerFavourite)
                    };
                    ToolbarItems.Add(FavouriteTool);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ToolbarButtons"));
                }

                ToolbarItems.Remove(ShareTool);

                if (ShareableUrl != null)
                {
                    ShareTool = new ToolbarItem
                    {
                        IconImageSource = AppSettings.AssetPath + "share.png",
                        Text = "",
                        Order = ToolbarItemOrder.Primary,
                        Priority = 1,
                        Command = new Command(Share)
                    };
                    ToolbarItems.Add(ShareTool);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ToolbarButtons"));
                }
            });
        }

        /// <summary>
        /// Removes every item, or only items whose Priority equals the side's numeric value; both
        /// items added in SetNavBarIcons use priority 1. Decrementing i after RemoveAt re-checks
        /// the item that moved into that index; for example, two matching items at 0 and 1 are both
        /// removed at index 0. ToolbarButtons is raised only if something was removed.
        /// </summary>
        public void ClearToolbar(ToolbarSide side = ToolbarSide.All)
        {
            bool removed = false;

            for (var i = 0; i < ToolbarItems.Count(); i++)
            {
                if (side == ToolbarSide.All || ToolbarItems[i].Priority == (int)side)
                {
                    removed = true;
                    ToolbarItems.RemoveAt(i);
                    i--;
                }
            }

            if (removed)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ToolbarButtons"));
            }
        }

        /// <summary>
        /// Uses the given tile, or the displayed one when null; a tile flagged to hide its title
        /// produces an empty title.
        /// </summary>
        public void SetTitle(Tile tile = null)
        {
            string title;

            if (tile == null)
            {
                title = DisplayedTile.hideTitleFromNavbar ? "" : DisplayedTile.DisplayTitle;
            }
            else 
            {
                title = tile.hideTitleFromNavbar ? "" : tile.DisplayTitle;
            }

            SetTitle(title);
        }

        /// <summary>
        /// Builds a new title grid on the main thread on each call and installs it as the
        /// navigation title view.
        /// </summary>
        public void SetTitle(string title)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                TitleView = new Grid
                {
                    VerticalOptions = LayoutOptions.Fill,
                    HorizontalOptions = LayoutOptions.Fill
                };

                TitleView.Add(new Label
                {
                    FontFamily = AppSettings.defaultBoldFont,
                    Text = title,
                    TextColor = App.model.Colors.ActionBarText,
                    FontSize = 18,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation
                });

                NavigationPage.SetTitleView(this, TitleView);
            });

            // Raised at once rather than inside the queued action; the padding handler checks
            // TitleView when the event fires.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ToolbarButtons"));
        }

        public void ResetTitle()
        {
            SetTitle();
        }

        /// <summary>
        /// Posts a change only when the page's nav-bar visibility differs from ShowNavBar.
        /// </summary>
        protected void SetNavBar()
        {
            if(NavigationPage.GetHasNavigationBar(this) != ShowNavBar)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    NavigationPage.SetHasNavigationBar(this, ShowNavBar);
                });
            }

        }

        #endregion NavBar Icons

        /// <summary>
        /// Does nothing until a refresh container exists; containers built later pick up the flag
        /// in BuildRefreshLayout. A disposed container is logged and otherwise ignored.
        /// </summary>
        protected void SetRefreshControl()
        {
            if(RefreshLayout != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        RefreshLayout.IsRefreshEnabled = RefreshEnabled;
                    }
                    catch (ObjectDisposedException e)
                    {
                        Logger.Error(e, "TilePage -> SetRefreshControl(): RefreshLayout has been disposed");
                    }

                });
            }
        }

        /// <summary>
        /// Toggles the favourite and redraws the icons so the heart matches the new state; any
        /// failure shows an alert instead.
        /// </summary>
        private void TriggerFavourite()
        {
            try
            {
                DisplayedTile.ToggleFavourite();
                SetNavBarIcons();
            }
            catch (Exception) { NavHelper.DisplayAlert("Sorry", "We were unable to change your Favourites!", "OK"); }
        }

        private string ShareableUrl
        {
            get
            {
                if(AppSettings.ShareableRegexes == null)
                {
                    return null;
                }

                string url = null;

                string filePath = DisplayedTile.LinkedContent?.FilePath;
                if (filePath != null)
                {
                    url = "file://" + filePath;
                }
                if (url == null)
                {
                    string linkedUrl = DisplayedTile.linkedUrl;
                    if (linkedUrl != null)
                    {
                        url = linkedUrl;
                    }
                }

                if(url == null)
                {
                    return null;
                }
                
                foreach(var rgxPattern in AppSettings.ShareableRegexes)
                {
                    var rgx = new Regex(rgxPattern);
                    if (rgx.IsMatch(url))
                    {
                        return url;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Reads ShareableUrl again at tap time, so the value passed can differ from the one that
        /// caused the button to be added.
        /// </summary>
        void Share()
        {
            DependencyService.Get<IShare>().Show("Share PDF", "Share the PDF file", ShareableUrl);
        }

        /// <summary>
        /// Ignored unless this page is showing, either directly or as the current page of a
        /// navigation page. When going back is possible, uses BackAction if set and the default pop
        /// otherwise.
        /// </summary>
        public void GoBack()
        {
            if (NavHelper.CurrentDisplayedPage() != this && !(NavHelper.CurrentDisplayedPage() is NavigationPage navPage && navPage.CurrentPage == this))
            {
                // Navigated away in the meantime
                return;
            }

            if (NavHelper.CanGoBack)
            {
                if (BackAction == null)
                {
                    NavHelper.GoBack(true);
                }
                else
                {
                    BackAction();
                }
            }
        }

        /// <summary>
        /// Each appearance sets the full-screen mode to this page's flag, overriding whatever mode
        /// the previous page left.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (IsFullScreen)
            {
                ApplicationAPI.Device.Screen.EnterFullScreen();
            }
            else
            {
                ApplicationAPI.Device.Screen.ExitFullScreen();
            }
        }

        /// <summary>
        /// Clears the loader when the page leaves; this depends on Loader, which only the
        /// tile-taking constructor creates.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            IsLoading = false;
        }

    }
}
