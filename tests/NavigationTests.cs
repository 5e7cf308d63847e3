/*
 * Drives the app's pages as a user would, by tapping side-menu cells, toolbar items, list rows and
 * buttons, then waiting until the expected page is on top. The helpers at the end do the plumbing.
 * Ui runs reads and actions on the UI thread, and Find walks the visual tree depth-first. Cells
 * and Rows read a list's templated cells and the items bound to them. Until and Shown poll every
 * 100 ms for up to 20 seconds and report what was on top when they give up, and Home presses back
 * until one page is left. Tests that navigate call Home in finally and switch off any settings
 * they turned on, so the next test starts on the home page.
 */
using System.Collections.Concurrent;
using GalreBex;
using GalreBex.ViewModels.Cells;
using Microsoft.Maui.Controls;
using Stubs.Device;
using Xunit;
using HybridWebView = LordeBex.ViewModels.CustomModels.HybridWebView;

namespace Tests
{
    /// <summary>The app's pages as its side menu, tile pages and lists join them, each test ending on the home page.</summary>
    public class NavigationTests
    {
        /// <summary>
        /// The sample's side menu, hiding notes, downloads, purchases and pre-flight until their settings are on (purchases also
        /// need a signed-in user); each entry opens its page, and Notes while notes are off shows the "Disabled" alert instead.
        /// </summary>
        [Fact]
        public async Task TheSideMenuListsItsEntriesAndEachOpensItsPage()
        {
            await TestApp.StartApp();
            // The root page's flyout must be the side menu.
            Assert.IsType<MenuPage>(await Ui(() => App.RootPage.Flyout));
            Assert.Equal(["NAVTO", "FAVOURITES", "NEWEST", "RECENT", "SEARCH", "SETTINGS", "SIGN_IN", "DEVELOPER"], await Ui(() => MenuCells().Select(c => c.MenuItem.enumText)));

            // Maps each menu entry to the page it must open. The key order is also compared below
            // as the full menu's order.
            var pages = new Dictionary<string, Func<Page, bool>>
            {
                ["NAVTO"] = p => p is TilePage { DisplayedTile.tileID: 101 },
                ["FAVOURITES"] = p => p is FavoriteListPage,
                ["NEWEST"] = p => p is NewestListPage,
                ["RECENT"] = p => p is RecentListPage,
                ["SEARCH"] = p => p is SearchListPage,
                ["NOTES"] = p => p is NotesListPage,
                ["DOWNLOADS"] = p => p is DownloadListPage,
                ["PURCHASES"] = p => p is PurchaseListPage,
                ["SETTINGS"] = p => p is SettingsPage,
                ["SIGN_IN"] = p => p is WebLoginPage,
                ["PREFLIGHT_LOGIN"] = p => p is PreFlightLoginPage,
                ["DEVELOPER"] = p => p is DeveloperPage,
            };
            // The chained assignment turns all four settings on, and finally turns them off again.
            AppSettings.NotesEnabled = AppSettings.DownloadsEnabled = AppSettings.PurchaseEnabled = AppSettings.PreFlightModeEnabled = true;
            try
            {
                // Sign-in must answer true without an error before the menu can offer PURCHASES.
                Assert.EndsWith(", true, false);", await Send("account.attemptSignIn?username=test@example.com&password=password1"));
                // The menu rebuilds asynchronously, so this waits until the number of cells equals
                // the twelve entries mapped above.
                await Until(() => MenuCells().Length == pages.Count, "the signed-in menu with every setting on");
                var cells = await Ui(() => MenuCells());
                Assert.Equal(pages.Keys, cells.Select(c => c.MenuItem.enumText));
                foreach (var cell in cells)
                {
                    // Each cell is tapped and its page checked, then the app goes home so the next
                    // tap starts from the same stack.
                    await Ui(() => Tap(cell));
                    await Shown(pages[cell.MenuItem.enumText], cell.MenuItem.enumText);
                    await Home();
                }

                AppSettings.NotesEnabled = false;
                // cells was read before notes were switched off, so the NOTES cell is still there
                // to tap.
                await Ui(() => Tap(cells.Single(c => c.MenuItem.enumText == "NOTES")));
                var alert = await Alert();
                Assert.Equal("Disabled", alert.Title);
                Dialogs.Answer("OK");
                // No page was pushed, so only the home page remains on the stack.
                Assert.Equal(1, await Ui(() => NavHelper.StackCount()));
            }
            finally
            {
                AppSettings.NotesEnabled = AppSettings.DownloadsEnabled = AppSettings.PurchaseEnabled = AppSettings.PreFlightModeEnabled = false;
                await Send("account.signOut");
                await Home();
            }
            // The sign-out in finally must leave nobody signed in.
            Assert.False(Authentication.Authenticated);
        }

        /// <summary>The heart on a tile page adds the tile to Favourites; deleting it there, also with a search typed, takes it off the list.</summary>
        [Fact]
        public async Task AFavouriteToggledOnATileShowsInFavouritesUntilDeletedThere()
        {
            await TestApp.StartApp();
            try
            {
                // Tile 104's model object, which list rows are later compared with by reference.
                var tile = App.model.Tiles.GetObjectByID(104L);
                // NavTo is called from a background thread.
                await Task.Run(() => NavHelper.NavTo(104L));
                // The toolbar item's text names the heart's state: favOff before activating it,
                // favOn after.
                var page = await Shown(p => p is TilePage { DisplayedTile.tileID: 104 } t && t.ToolbarItems.Any(i => i.Text == "favOff"), "tile 104 with its heart");
                await Ui(() => ((IMenuItemController)page.ToolbarItems.Single(i => i.Text == "favOff")).Activate());
                await Until(() => page.ToolbarItems.Any(i => i.Text == "favOn"), "the heart on");

                await Menu("FAVOURITES");
                var list = await Shown(p => p is FavoriteListPage && Rows(p).Contains(tile), "favourites listing tile 104");
                // A search typed into Favourites, so the delete below happens on a filtered list.
                await Ui(() => Find<SearchBar>(list).Text = "picture");
                // The row is found by its binding context being this same tile object.
                var row = await Ui(() => Cells(list).Single(c => c.BindingContext == tile));
                await Ui(() => ((IMenuItemController)row.ContextActions.Single(a => a.Text == "Delete")).Activate());
                await Until(() => !Rows(list).Contains(tile), "the deleted favourite off the list");
                // Deleting the row also clears the tile's favourite flag.
                Assert.False(tile.IsFavourite);
            }
            finally
            {
                await Home();
            }
        }

        /// <summary>Search lists nothing until text is typed, then finds a tile by its title; opened from there, it heads the recent list.</summary>
        [Fact]
        public async Task SearchFindsATileByTitleAndOnceOpenedItIsRecent()
        {
            await TestApp.StartApp();
            try
            {
                // Clears access times so the recent list holds only what this test opens.
                App.model.Tiles.ClearAccessTimes();
                await Menu("SEARCH");
                var search = await Shown(p => p is SearchListPage, "search");
                // With no search text, the list shows no rows.
                Assert.Empty(await Ui(() => Rows(search)));
                await Ui(() => Find<SearchBar>(search).Text = "article");
                // "article" must match tile 103's title and no other.
                Assert.Equal([103L], await Ui(() => Rows(search).Select(t => ((Tile)t).tileID)));

                // Reports a tap on the first row through the ListView, as a finger would.
                await Ui(() => Find<ListView>(search).NotifyRowTapped(0, Cells(search)[0]));
                await Shown(p => p is TilePage { DisplayedTile.tileID: 103 }, "tile 103");
                await Menu("RECENT");
                var recent = await Shown(p => p is RecentListPage, "recent");
                // Opening the tile from search records its access, so tile 103 is the only recent
                // tile.
                Assert.Equal([103L], await Ui(() => Rows(recent).Select(t => ((Tile)t).tileID)));
            }
            finally
            {
                await Home();
            }
        }

        /// <summary>A note saved by a tile's page is listed under Notes, and tapping it opens the tile it was made on.</summary>
        [Fact]
        public async Task ANoteTappedInTheNotesListOpensItsTile()
        {
            await TestApp.StartApp();
            AppSettings.NotesEnabled = true;
            // Builds jsonData as JSON holding one note under key n, then encodes it as UTF-8,
            // Base64 and finally URL escaping. deleted is inserted unquoted as a JSON boolean, and
            // ID 9501 lets the same note be saved again as deleted.
            Task<string> Save(string deleted) => Send("account.annotation.save?jsonData=" + Uri.EscapeDataString(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                $"{{\"n\":{{\"annotationID\":9501,\"tileUUID\":\"t-103\",\"text\":\"remember this\",\"quote\":\"short\",\"isDeleted\":{deleted}}}}}"))));
            try
            {
                Assert.EndsWith(", null, false);", await Save("false"));
                // The notes list is pushed directly, since notes are now on.
                await Ui(() => NavHelper.NavTo(new NotesListPage()));
                var notes = await Shown(p => p is NotesListPage && Rows(p).OfType<Annotation>().Any(a => a.ID == 9501), "the note listed");
                await Ui(() =>
                {
                    var cells = Cells(notes);
                    // The row's index is looked up, because other notes may be listed as well.
                    var index = Array.FindIndex(cells, c => ((Annotation)c.BindingContext).ID == 9501);
                    Find<ListView>(notes).NotifyRowTapped(index, cells[index]);
                });
                await Shown(p => p is TilePage { DisplayedTile.tileID: 103 }, "the note's tile");
            }
            finally
            {
                // Saving the same note with isDeleted true removes it again.
                await Save("true");
                AppSettings.NotesEnabled = false;
                await Home();
            }
        }

        /// <summary>Once the policy's web view reports that it reached the bottom, Accept stores the acceptance and closes the page, once even after a refresh.</summary>
        [Fact]
        public async Task APolicyScrolledToTheBottomIsAcceptedWithItsButton()
        {
            await TestApp.StartApp();
            try
            {
                // Tile 104 is opened first, so the policy opens over it and closing should step
                // back to 104.
                await Task.Run(() => NavHelper.NavTo(104L));
                await Shown(p => p is TilePage { DisplayedTile.tileID: 104 }, "tile 104");
                await Send("navigation.navTo?tileID=105");
                // Waits until the policy's web view has a handler, because the scroll below works
                // on its platform view.
                var page = await Shown(p => p is TilePage { DisplayedTile.tileID: 105 } && Find<HybridWebView>(p)?.Handler != null, "the policy drawn");
                // Refreshing first means the acceptance is checked on a rebuilt page.
                await ((TilePage)page).Refresh();
                // The policy view holds exactly one button, Accept.
                var accept = await Ui(() => Find<PolicyView>(page).Children.OfType<Button>().Single());
                await Ui(() =>
                {
                    var web = Find<HybridWebView>(page);
                    ((IView)web).Arrange(new Rect(0, 0, 400, 800));
                    var platform = (Android.Webkit.WebView)web.Handler.PlatformView;
                    platform.Layout(0, 0, 400, 800);
                    platform.ContentHeight = 2000;
                    platform.ScrollTo(0, 1200);
                });
                Assert.True(await Ui(() => accept.IsEnabled));
                await Ui(() => ((IButtonController)accept).SendClicked());
                // The stack held home, 104 and the policy, so a count below 3 means the policy
                // closed.
                await Until(() => NavHelper.StackCount() < 3, "the policy closed");
                // Waits longer, so that a second close would show up before the stack is counted.
                await Task.Delay(500);
                // Exactly two pages with 104 on top means only one page was removed.
                Assert.True(await Ui(() => Screen.TopPage() is TilePage { DisplayedTile.tileID: 104 } && NavHelper.StackCount() == 2), "one step back, to tile 104");
                // The acceptance is stored on the signed-in account for tile 105.
                Assert.True(Authentication.CurrentAccount.AcceptedPolicies.IsAccepted(App.model.GetTileByID(105L)));
            }
            finally
            {
                await Home();
            }
        }

        /// <summary>A link tapped on the sign-in page, which shows no tile, opens in the app's browser rather than the offline view.</summary>
        [Fact]
        public async Task ALinkFromAPageWithoutATileOpensInTheBrowser()
        {
            await TestApp.StartApp();
            const string link = "https://client.mimetra.example/pages/browser.html";
            try
            {
                await Menu("SIGN_IN");
                var login = await Shown(p => p is WebLoginPage && Find<HybridWebView>(p)?.Handler != null, "the sign-in page drawn");
                // Simulates the page following an anchor link, reported as a SrcAnchor hit.
                await Ui(() => ((Android.Webkit.WebView)Find<HybridWebView>(login).Handler.PlatformView).NavigateFromPage(link, Android.Webkit.HitTestResult.SrcAnchor));
                var page = (TilePage)await Shown(p => p is TilePage, "the link's page");
                // The opened tile page's own web view must load the link's address.
                Assert.Equal(link, await Ui(() => (page.WebView?.Source as UrlWebViewSource)?.Url));
            }
            finally
            {
                await Home();
            }
        }

        /// <summary>
        /// A tile opened while the loader is shown as a modal opens as a modal over it; with overwrite, a tile or a page replaces
        /// the page under it in that modal.
        /// </summary>
        [Fact]
        public async Task ModalTilesOpenOverTheLoaderAndOverwriteThePageUnderThem()
        {
            await TestApp.StartApp();
            // Page types in the navigation stack of the topmost modal.
            Type[] Modal() => ((NavigationPage)App.Navigation.ModalStack.Last()).Navigation.NavigationStack.Select(p => p.GetType()).ToArray();
            try
            {
                // Shows the loader as a modal, so tiles opened next go over it.
                NavHelper.DisplayLoadPage();
                await Shown(p => p is SplashLoader, "the loader");
                await Task.Run(() => NavHelper.NavTo(103L));
                await Shown(p => p is LordeBex.Shared.ViewModels.ContentPages.ModalPage, "tile 103 as a modal");
                // true asks for overwrite: tile 104 replaces 103 inside the modal, which therefore
                // holds a single TilePage.
                await Task.Run(() => NavHelper.NavTo(104L, true));
                await Shown(p => p is TilePage { DisplayedTile.tileID: 104 }, "tile 104 in the modal");
                Assert.Equal([typeof(TilePage)], await Ui(Modal));
                // A plain page opened with overwrite replaces the tile page in the same way.
                await Ui(() => NavHelper.NavTo(new RecentListPage(), true));
                await Shown(p => p is RecentListPage, "the recent list in the modal");
                Assert.Equal([typeof(RecentListPage)], await Ui(Modal));
            }
            finally
            {
                await Home();
                // Completes the loader so it does not stay waiting into later tests.
                SplashLoader.ForceComplete();
            }
        }

        /// <summary>The download view refreshed shows one bar and its labels, not a second set under the first.</summary>
        [Fact]
        public async Task TheDownloadViewRefreshedShowsOneBar()
        {
            await TestApp.StartApp();
            var tile = App.model.GetTileByID(103L);
            var view = await Ui(() => new ContentLoadPage(tile));
            // The view is awaited before refreshing, so the refresh runs on a view that has
            // finished its first pass.
            await view;
            await Ui(() => view.Refresh(tile));
            // After the refresh the view must still have exactly one child.
            Assert.Single(await Ui(() => view.Children));
        }

        /// <summary>A stage re-renders on the main thread when a child tile's availability starts while it is shown.</summary>
        [Fact]
        public async Task AStageRerendersOnTheMainThreadWhenAChildTileBecomesAvailable()
        {
            await TestApp.StartApp();
            var tile = App.model.GetTileByID(101L);
            var child = tile.LinkedStage.ChildTiles.First();
            var threads = new ConcurrentQueue<bool>();
            // The first child tile becomes available one second after server time now, so the
            // shown stage must redraw when that moment comes.
            child.availableStartDate = DateUtil.ToSqlDateString(DateUtil.ServerTimeNow.AddSeconds(1));
            var view = await Ui(() => new StageView(tile));
            // Records for each redraw whether it ran off the UI thread, where IsDispatchRequired
            // is true.
            view.SourceChanged += (_, _) => threads.Enqueue(UiThread.Instance.IsDispatchRequired);
            await Until(() => threads.Count > 0, "the stage rendered again");
            // No redraw may have come from another thread.
            Assert.DoesNotContain(true, threads);
        }

        /// <summary>A task button whose action fails is usable again afterwards.</summary>
        [Fact]
        public async Task ATaskButtonWhoseActionFailsIsUsableAgain()
        {
            await TestApp.StartApp();
            // MinimumDelay 0 removes any wait before the button can become usable again.
            var button = await Ui(() => new TaskButton(() => Task.FromException(new InvalidOperationException("failed"))) { MinimumDelay = 0 });
            await Ui(() => ((IButtonController)Find<Button>(button)).SendClicked());
            // After the action fails, Busy must clear and the inner button must be enabled again.
            await Until(() => !button.Busy && Find<Button>(button).IsEnabled, "the button usable again");
        }

        /// <summary>A sign-in page made on the main thread from a tile whose content was removed is made once the content is downloaded again.</summary>
        [Fact]
        public async Task ASignInPageFromATileStillDownloadingIsMadeOnTheMainThread()
        {
            await TestApp.StartApp();
            var tile = App.model.GetTileByID(103L);
            // With the content's file removed, the page can only be built once the content
            // downloads again.
            tile.LinkedContent.BlobResource.DeleteResource();
            var made = UiThread.Instance.Run(() => WebLoginPage.Create(tile));
            // A 20-second bound turns a hang, such as creation waiting on the UI thread it runs
            // on, into a failure.
            Assert.Same(made, await Task.WhenAny(made, Task.Delay(20000)));
            Assert.IsType<WebLoginPage>(await made);
        }

        /// <summary>Progress reported to the loader from a background thread moves its bar on the main thread.</summary>
        [Fact]
        public async Task TheLoaderMovesItsBarOnTheMainThread()
        {
            await TestApp.StartApp();
            var splash = await Ui(() => new SplashLoader());
            var threads = new ConcurrentQueue<bool>();
            // Records for each Progress change whether it ran off the UI thread.
            Find<ProgressBar>(splash).PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ProgressBar.Progress)) threads.Enqueue(UiThread.Instance.IsDispatchRequired); };
            // ForceComplete is called from a background thread, as a download's progress would be.
            await Task.Run(SplashLoader.ForceComplete);
            await splash;
            Assert.NotEmpty(threads);
            Assert.DoesNotContain(true, threads);
        }

        /// <summary>
        /// The menu cells are the MenuCell children of the layout inside the menu page's
        /// ScrollView.
        /// </summary>
        static MenuCell[] MenuCells() => ((Layout)((ScrollView)App.RootPage.menuPage.Content).Content).Children.OfType<MenuCell>().ToArray();

        /// <summary>
        /// The list's templated cells, cast through ITemplatedItemsView to reach them.
        /// </summary>
        static Cell[] Cells(Page page) => ((ITemplatedItemsView<Cell>)Find<ListView>(page)).TemplatedItems.ToArray();

        /// <summary>The rows the page's list shows.</summary>
        static object[] Rows(Page page) => Cells(page).Select(c => c.BindingContext).ToArray();

        /// <summary>
        /// Depth-first: returns the element itself if it is a T, else the first match found among
        /// its visual children in order, or null when nothing matches.
        /// </summary>
        static T Find<T>(Element element) where T : Element => element as T
            ?? ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().Select(Find<T>).FirstOrDefault(f => f != null);

        /// <summary>
        /// Runs the view's single tap gesture command, as a tap would; Single fails if there is
        /// none or more than one.
        /// </summary>
        static void Tap(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Single().Command.Execute(null);

        /// <summary>Taps the side-menu entry of this kind.</summary>
        static Task Menu(string kind) => Ui(() => Tap(MenuCells().Single(c => c.MenuItem.enumText == kind)));

        /// <summary>
        /// Runs read on the UI thread and hands back its value.
        /// </summary>
        static Task<T> Ui<T>(Func<T> read) => UiThread.Instance.Run(() => Task.FromResult(read()));

        static Task Ui(Action act) => UiThread.Instance.Run(act);

        /// <summary>
        /// Uses a fresh API for each call, so the one script it emits must be the reply.
        /// </summary>
        static async Task<string> Send(string instruction)
        {
            var scripts = new ConcurrentQueue<string>();
            await new MimetraAPI(scripts.Enqueue).HandleRequest(instruction, "r1");
            return Assert.Single(scripts);
        }

        /// <summary>
        /// Evaluates done on the UI thread every 100 ms and fails after 20 seconds, naming what it
        /// waited for and, if given, what seen reports.
        /// </summary>
        static async Task Until(Func<bool> done, string what, Func<string> seen = null)
        {
            for (var waited = 0; !await Ui(done); waited += 100)
            {
                Assert.True(waited < 20000, $"Timed out waiting for {what} {seen?.Invoke()}");
                await Task.Delay(100);
            }
        }

        static async Task<Page> Shown(Func<Page, bool> shown, string what)
        {
            Page page = null;
            // page keeps the last top page seen, so a timeout message can name it.
            await Until(() => shown(page = Screen.TopPage()), what, () => "(on top: " + page?.GetType().Name + ")");
            return page;
        }

        static async Task<Dialogs.Dialog> Alert()
        {
            await Until(() => Dialogs.Current != null, "an alert");
            return Dialogs.Current;
        }

        /// <summary>Back to the home page as the back key takes it there.</summary>
        static async Task Home()
        {
            // Presses back until only the home page remains, failing after 20 seconds.
            for (var waited = 0; await Ui(() => NavHelper.StackCount()) > 1; waited += 100)
            {
                Assert.True(waited < 20000, "the app did not return to its home page");
                NavHelper.GoBack(false);
                await Task.Delay(100);
            }
        }
    }
}
