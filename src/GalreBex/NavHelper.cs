/*
 * Navigation layer over App.Navigation. It finds the top page across the normal and modal stacks,
 * pushes tile pages and ad-hoc browser tiles, swaps the splash loader for the root page, shows
 * alerts and refreshes pages after a model sync. Most UI changes are queued with
 * Device.BeginInvokeOnMainThread and not awaited, so callers return before the push or pop
 * happens. StackCount adds the normal and modal stack sizes, and CanGoBack, CurrentDisplayedPage
 * and the replace logic all index by that combined count. Modal pushes that have a back button
 * share the first NavigationPage on the modal stack.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using LordeBex.Shared.ViewModels.ContentPages;

namespace GalreBex
{
    public static class NavHelper
    {
        public static bool CanGoBack
        {
            get
            {
                // Uses the combined count, so a single modal over a one-page root (1 + 1 = 2) also
                // allows going back.
                return App.Navigation != null && StackCount() > 1;
            }
        }

        #region Navigation Stack Methods

        public static IReadOnlyList<Page> NavigationStack
        {
            get
            {
                return App.Navigation?.NavigationStack;
            }
        }

        /// <summary>
        /// The final pop is queued on the main thread and not awaited, so this task can finish
        /// before the stack is back at its root.
        /// </summary>
        public static async Task NavigateHome()
        {
            await InitializeMainPage();
            if (NavigationStack[0] is TilePage page)
                await page.Refresh();
            Device.BeginInvokeOnMainThread(() =>
            {
                App.Navigation.PopToRootAsync();
            });
        }

        public static async Task InitializeMainPage()
        {
            // The page is captured before the root page exists. That lets the check below tell
            // whether a splash was pushed over another page or set as MainPage.
            var current = CurrentDisplayedPage();
            // SplashLoader is awaitable; this waits for it before building the root page.
            if (current is SplashLoader splashLoader)
                await splashLoader;

            // The root page is created and initialised only once. Later calls reuse it.
            if (App.RootPage == null)
            {
                App.RootPage = new RootPage();
                await App.RootPage.Initialize();
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // If the splash sits above another page (DisplayLoadPage pushes it modally
                    // when a MainPage exists), it is popped without animation. Otherwise the root
                    // page replaces MainPage.
                    if (CanGoBack && current is SplashLoader)
                        GoBack(false);
                    else
                        Application.Current.MainPage = App.RootPage;
                }
                catch (Exception e)
                {
                    // Failures are only logged, so a failed swap leaves the current page showing.
                    Logger.Debug(e);
                }
            });
        }

        public static void DisplayLoadPage()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Does nothing if a splash is already MainPage. With no MainPage yet, the splash
                // becomes MainPage; otherwise it is pushed as a modal with no animation and no
                // back button.
                if (Application.Current != null && Application.Current.MainPage is not SplashLoader)
                {
                    if (Application.Current.MainPage == null)
                        Application.Current.MainPage = new SplashLoader();

                    else
                        NavToModal(new SplashLoader(), false, false);
                }
            });
        }
        /// <summary>
        /// Runs on the main thread and yields the user's choice. With no negativeText, a one-button
        /// alert yields true once dismissed. With negativeText, it yields true for positive and
        /// false for negative. Any exception yields false.
        /// </summary>
        public static Task<bool> DisplayBlockingAlert(string header, string detail, string positiveText = "OK", string? negativeText = null)
        {
            return Device.GetResultFromMainThread(async () =>
            {
                try
                {
                    if (Application.Current.MainPage is SplashLoader)
                        SplashLoader.Pause();

                    if (negativeText == null)
                    {
                        await CurrentDisplayedPage().DisplayAlert(header, detail, positiveText);
                        return true;
                    }
                    else
                    {
                        return await CurrentDisplayedPage().DisplayAlert(header, detail, positiveText, negativeText);
                    }
                }
                catch (Exception)
                {
                    return false;
                }

            });
        }

        /// <summary>
        /// Fire-and-forget. A background loop checks once per second until a top page exists, then
        /// queues the alert on the main thread and stops. Success is set as soon as the alert is
        /// queued, so an exception inside the queued call is logged and never retried.
        /// </summary>
        public static void DisplayAlert(string header, string detail, string buttonText = "OK")
        {
            _ = Task.Run(async () =>
            {
                var success = false;
                do
                {
                    try
                    {
                        var topPage = CurrentDisplayedPage();
                        if (topPage != null)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                try
                                {
                                    topPage.DisplayAlert(header, detail, buttonText);
                                }
                                catch (Exception e)
                                {
                                    Logger.Error(e);
                                }
                            });

                            success = true;
                        }
                        else
                        {
                            // No top page yet, for example before MainPage is set; waits and tries
                            // again.
                            await Task.Delay(1000);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Waiting to display popup! - " + ex.Message);
                        await Task.Delay(1000);
                    }
                } while (!success);
            });
        }

        /// <summary>
        /// Returns null when the top page is not a TilePage.
        /// </summary>
        public static Tile CurrentDisplayedTile()
        {
            if (CurrentDisplayedPage() is TilePage page)
                return page.DisplayedTile;

            else
                return null;
        }


        public static Page CurrentDisplayedPage()
        {
            // Until the root page exists, MainPage (for example a splash) counts as the top page.
            if (App.RootPage == null && Application.Current.MainPage != null)
                return Application.Current.MainPage;

            else if (App.Navigation != null && App.Navigation.ModalStack != null && App.Navigation.ModalStack.Count > 0)
                return App.Navigation?.ModalStack?[App.Navigation.ModalStack.Count - 1];

            else if (NavigationStack != null)
                return NavigationStack[StackCount() - 1];

            else return null;
        }

        /// <summary>
        /// Pops the top modal if there is one, otherwise the top normal page. The pop is queued on
        /// the main thread and not awaited. Nothing happens when CanGoBack is false.
        /// </summary>
        public static void GoBack(bool animated = true)
        {
            if (CanGoBack)
            {
                if (App.Navigation?.ModalStack?.Count > 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _ = App.Navigation.PopModalAsync(animated);
                    });
                    return;
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _ = App.Navigation.PopAsync(animated);
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Searches only the normal stack, not modal pages, for the TilePage whose WebView is the
        /// API's bound web view. Returns null when api is null, it has no bound view or nothing
        /// matches.
        /// </summary>
        public static TilePage GetTilePageForAPI(MimetraAPI api)
        {
            if (api != null)
            {
                foreach (Page page in NavigationStack)
                {
                    if (page is TilePage tilePage && api.BoundWebView != null && api.BoundWebView == tilePage.WebView)
                        return tilePage;
                }
            }
            return null;
        }

        public static bool IsTopPage(Page page)
        {
            return page == CurrentDisplayedPage();
        }

        public static bool IsTopPage(MimetraAPI api)
        {
            var page = GetTilePageForAPI(api);
            // With no matching page this compares null to the top page, so it is true only when
            // there is no top page either.
            return page == CurrentDisplayedPage();
        }

        public static void TrackNavigation(Page newPage)
        {
            // Navigation is not tracked until the root page exists, which skips the splash phase.
            if (App.RootPage != null)
            {
                if (newPage is TilePage page)
                    AnalyticsService.TrackEvent(EventCategory.TileNavigation, page.DisplayedTile);
                else
                    AnalyticsService.TrackEvent(EventCategory.UnknownNavigation, newPage);
            }
        }

        /// <summary>
        /// The notes and downloads pages are feature-gated and show a Disabled alert instead. With
        /// overwrite, the new page replaces the top one. Otherwise it is added only when its type
        /// differs from the top page's, is swapped in for a ListPage on top, and goes into the
        /// modal NavigationPage when modals are open.
        /// </summary>
        public static void NavTo(Page? newPage, bool overwrite = false, bool animate = true)
        {
            if (newPage != null)
            {
                if ((newPage is NotesListPage && !AppSettings.NotesEnabled) || (newPage is DownloadListPage && !AppSettings.DownloadsEnabled))
                {
                    DisplayAlert("Disabled", "Sorry but this feature is currently disabled in " + AppSettings.AppName + ".", "OK");
                    return;
                }

                if (overwrite)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        int modalSize = App.Navigation?.ModalStack?.Count ?? 0;
                        if (modalSize > 0)
                        {
                            // The new page goes onto the modal's NavigationPage (see NavToModal), so
                            // the page under it is that NavigationPage's current page.
                            var modal = App.Navigation.ModalStack.OfType<NavigationPage>().FirstOrDefault();
                            var under = modal?.CurrentPage;
                            NavToModal(newPage);
                            // under is taken before NavToModal, whose own push is queued again on
                            // the main thread.
                            if (under != null)
                                modal.Navigation.RemovePage(under);
                        }
                        else
                        {
                            // Replace trace: normal stack [Home, A], push B gives [Home, A, B],
                            // and StackCount 3 - 2 = index 1 removes A, leaving [Home, B]. The
                            // modal count is 0 in this branch, so the combined count is safe to
                            // use.
                            await App.Navigation.PushAsync(newPage, false);
                            App.Navigation.RemovePage(NavigationStack[StackCount() - 2]);
                        }
                    });
                }
                else if (CurrentDisplayedPage().GetType() != newPage.GetType())
                {

                    // A list page on top is swapped out rather than stacked, for example [Home,
                    // List] becomes [Home, New].
                    if (CurrentDisplayedPage() is ListPage)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await App.Navigation.PushAsync(newPage, animate);
                            App.Navigation.RemovePage(NavigationStack[StackCount() - 2]);
                        });
                    }
                    else
                    {

                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (App.Navigation?.ModalStack?.Count > 0)
                            {
                                NavToModal(newPage);
                            }
                            else
                            {
                                await App.Navigation.PushAsync(newPage, animate);
                            }
                        });

                    }
                }
            }
        }

        /// <summary>
        /// Looks up the tile by ID and blocks on TilePage.Create through Result. An unknown ID
        /// throws ArgumentException.
        /// </summary>
        public static void NavToModal(object tileID)
        {
            Tile tile = App.model.Tiles.GetObjectByID(tileID);
            if (tile != null)
                NavToModal(TilePage.Create(tile).Result);
            else
                throw new ArgumentException("ERROR: No tile with ID = " + tileID);
        }

        public static void NavToModal(Page newPage, bool animate = true, bool hasBackButton = true)
        {
            if (newPage == null)
                return; // TilePage.Create gives no page for refused, external or instruction tiles
            Device.BeginInvokeOnMainThread(() =>
            {
                if (hasBackButton)
                {
                    // Later modal pushes go onto the first NavigationPage of the modal stack (a
                    // bare splash loader is skipped), which keeps a shared back stack inside the modal.
                    if (App.Navigation?.ModalStack?.OfType<NavigationPage>().FirstOrDefault() is NavigationPage modalNavigation)
                    {
                        modalNavigation.PushAsync(newPage);
                    }
                    else
                    {
                        // First modal with a back button: newPage must be a TilePage whose Content
                        // is a RefreshView, or the casts throw. Each Content is detached before
                        // the tile view is moved into a new ModalPage wrapped in a new
                        // NavigationPage, so the view has a single parent. The RefreshView
                        // wrapper, and so pull-to-refresh, is dropped.
                        var refreshLayout = ((TilePage)newPage).Content;
                        ((TilePage)newPage).Content = null;

                        var tileView = ((RefreshView)refreshLayout).Content;
                        ((RefreshView)refreshLayout).Content = null;

                        ModalPage modalPage = new(true) { Content = tileView };
                        NavigationPage navigationPage = new(modalPage);

                        _ = App.Navigation.PushModalAsync(navigationPage, animate);
                        NavigationPage.SetHasNavigationBar(navigationPage, true);
                        NavigationPage.SetHasNavigationBar(modalPage, true);
                    }
                }
                else
                {
                    // Without a back button, the page is pushed modally as is, with no
                    // NavigationPage wrapper.
                    _ = App.Navigation.PushModalAsync(newPage, animate);
                }
            });

        }

        /// <summary>
        /// Builds a throwaway browser tile that copies the displayed tile's settings, points at
        /// newUrl with pull-to-refresh and the favourite tool off, and shows it modally.
        /// </summary>
        public static void NavToModal(string newUrl)
        {
            Tile newTile = new();
            newTile.MergeUpdate(CurrentDisplayedTile());
            newTile.tileAction = "APPBROWSER";
            newTile.linkedUrl = newUrl;
            // Turns a positive ID negative, for example 42 becomes -42; with no source tile (or tile 0) it is -1.
            newTile.tileID = -Math.Max(1, Math.Abs(newTile.tileID)); // Ensure ID is negative so we don't refresh the whole model
            newTile.enableFavouriteTool = false;
            newTile.enableNavBar = true;
            newTile.enablePullToRefresh = false;
            NavToModal(TilePage.Create(newTile).Result);
        }

        public static void NavTo(object tileID, bool overwrite = false, bool animate = true)
        {
            Tile tile = App.model.Tiles.GetObjectByID(tileID);
            if (tile != null)
                NavTo(tile, overwrite, animate);
            else
                throw new ArgumentException("ERROR: No tile with ID = " + tileID);
        }

        /// <summary>
        /// Same throwaway browser tile as NavToModal(string), but pull-to-refresh keeps the copied
        /// value, and it is pushed without animation and without replacing the top page.
        /// </summary>
        public static void NavTo(string newUrl)
        {
            Tile newTile = new();
            newTile.MergeUpdate(CurrentDisplayedTile());
            newTile.tileAction = "APPBROWSER";
            newTile.linkedUrl = newUrl;
            newTile.tileID = -Math.Max(1, Math.Abs(newTile.tileID)); // Ensure ID is negative so we don't refresh the whole model
            newTile.enableFavouriteTool = false;
            newTile.enableNavBar = true;
            NavTo(newTile, false, false);
        }

        public static void NavTo(Tile newTile, bool overwrite = false, bool animate = true)
        {
            // Skips only when the displayed tile has the same ID and that ID is non-negative.
            // Browser tiles (negative IDs) always open a new page, so displayed -42 and new -42
            // still navigate. With no displayed tile, null != ID is true, so it navigates.
            if (CurrentDisplayedTile()?.tileID < 0 || CurrentDisplayedTile()?.tileID != newTile.ID)
            {
                // Result blocks the caller until the page exists. A null page means nothing is
                // shown.
                TilePage page = TilePage.Create(newTile).Result;
                if (page != null)
                {
                    // Same replace logic as NavTo(Page): it goes into the modal NavigationPage if
                    // modals are open, otherwise it is pushed and the page below is removed.
                    if (overwrite)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            int modalSize = App.Navigation?.ModalStack?.Count ?? 0;
                            if (modalSize > 0)
                            {
                                var modal = App.Navigation.ModalStack.OfType<NavigationPage>().FirstOrDefault();
                                var under = modal?.CurrentPage;
                                NavToModal(page);
                                if (under != null)
                                    modal.Navigation.RemovePage(under);
                            }
                            else
                            {
                                await App.Navigation.PushAsync(page, false);
                                App.Navigation.RemovePage(NavigationStack[StackCount() - 2]);
                            }
                        });
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (App.Navigation?.ModalStack?.Count > 0)
                            {
                                NavToModal(page);
                            }
                            else
                            {
                                await App.Navigation.PushAsync(page, animate);
                            }
                        });
                    }
                }
            }

        }

        /// <summary>
        /// Optionally syncs authentication and reloads the model; a failure is logged and the
        /// refresh goes on with the current model. Then every TilePage in the normal stack is
        /// refreshed in parallel along with the root page, and the tile refreshes are awaited
        /// before the analytics event is sent.
        /// </summary>
        public static async Task RefreshNavStack(bool modelUpdate = true)
        {
            if (modelUpdate)
            {
                try
                {
                    await Authentication.Sync();
                    await AppModel.UpdateModel();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "NavHelper -> RefreshNavStack(" + modelUpdate.ToString() + "): Failed Syncing with the server...");
                }
            }

            var refreshTasks = new List<Task>();
            foreach (var tilePage in NavigationStack.OfType<TilePage>())
            {
                refreshTasks.Add(tilePage.Refresh());
            }
            // Called like an event handler with null sender and args, and not awaited.
            App.RootPage.Refresh(null, null);
            await Task.WhenAll(refreshTasks);

            AnalyticsService.TrackEvent(EventCategory.Refresh, null);
        }

        /// <summary>
        /// Like RefreshNavStack but refreshes only the first page. The root page is refreshed only
        /// when that first page is a TilePage.
        /// </summary>
        public static async Task RefreshHome(bool modelUpdate = true)
        {
            if (modelUpdate)
            {
                try
                {
                    await Authentication.Sync();
                    await AppModel.UpdateModel();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "NavHelper -> RefreshNavStack(" + modelUpdate.ToString() + "): Failed Syncing with the server...");
                }
            }

            if (NavigationStack[0] is TilePage tilePage)
            {
                await tilePage.Refresh();
                App.RootPage.Refresh(null, null);
            }

            AnalyticsService.TrackEvent(EventCategory.Refresh, null);
        }

        public static int StackCount()
        {
            // Combined normal plus modal count, 0 when navigation is missing; for example 2 normal
            // pages and 1 modal give 3.
            return (App.Navigation?.NavigationStack?.Count ?? 0) + (App.Navigation?.ModalStack?.Count ?? 0);
        }

        #endregion

        #region Side Menu

        /// <summary>
        /// These side menu calls need App.RootPage to exist.
        /// </summary>
        public static async Task ToggleSideMenu()
        {
            await App.RootPage.ToggleSideMenu();
        }

        public static async Task ShowSideMenu()
        {
            await App.RootPage.SetSideMenuVisibility(true);
        }

        public static async Task HideSideMenu()
        {
            await App.RootPage.SetSideMenuVisibility(false);
        }

        #endregion

        #region NavBar

        /// <summary>
        /// Reads the nav bar flag from the top page and flips it. A TilePage gets its ShowNavBar
        /// property set right away on the calling thread; any other page gets the attached
        /// NavigationPage property set on the main thread.
        /// </summary>
        public static void ToggleNavBar()
        {
            var currentPage = CurrentDisplayedPage();
            var currentStatus = NavigationPage.GetHasNavigationBar(currentPage);

            if (currentPage is TilePage tilePage)
            {
                tilePage.ShowNavBar = !currentStatus;
                return;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                NavigationPage.SetHasNavigationBar(currentPage, !currentStatus);
            });
        }

        /// <summary>
        /// Toggles only when the bar is hidden, so repeated calls leave it shown.
        /// </summary>
        public static void ShowNavBar()
        {
            var currentPage = CurrentDisplayedPage();
            var currentStatus = NavigationPage.GetHasNavigationBar(currentPage);

            if (!currentStatus)
                ToggleNavBar();
        }

        /// <summary>
        /// Toggles only when the bar is shown, so repeated calls leave it hidden.
        /// </summary>
        public static void HideNavBar()
        {
            var currentPage = CurrentDisplayedPage();
            var currentStatus = NavigationPage.GetHasNavigationBar(currentPage);

            if (currentStatus)
                ToggleNavBar();
        }

        #endregion
    }
}
