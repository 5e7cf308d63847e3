/*
 * Starts the app against stubs and checks the home tile, the grouped collection that backs the
 * downloads list, and whether download rows and the list page stop reacting to resource status
 * changes. It also checks that progress awaits finish. Anything that touches pages or bound
 * collections runs inside UiThread.Instance.Run.
 */
using GalreBex;
using Microsoft.Maui.Controls;
using Stubs.Device;
using Stubs.Server;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public async Task TheAppStartsOnTheDeviceAndShowsTheHomeTile()
        {
            await TestApp.StartApp();

            var root = Assert.IsType<RootPage>(Launch.Window.Page);
            var home = Assert.IsType<TilePage>(((NavigationPage)root.Detail).CurrentPage);
            // The failure message gives the shown tile's id and title and the model's tile count;
            // App.model? keeps the message itself from throwing.
            Assert.True(100 == home.DisplayedTile.tileID, $"tile {home.DisplayedTile.tileID} {home.DisplayedTile.title} {App.model?.Tiles.GetAllObjects().Count()}");
        }

        [Fact]
        public async Task DownloadGroupsAddedLaterFollowTheFilterAndASelectionTakenFromAGroupMoves()
        {
            await UiThread.Instance.Run(() =>
            {
                // Items are grouped by their first character, and "a" and "b" exist from the
                // start. "c1" therefore creates key "c" later.
                var groups = new GroupedObservableCollection<string, string>(s => s[..1], k => k, "a", "b");
                groups.AddRange(new[] { "a1", "a2", "c1" });
                groups.Filter(k => k == "a");
                Assert.Equal(new[] { "a" }, groups.VisibleKeys);
                groups.Filter(k => true);
                // "c" appears after widening the filter, in order after the initial keys. So a
                // group added after construction still follows the filter.
                Assert.Equal(new[] { "a", "b", "c" }, groups.VisibleKeys);

                // Moves "a1", the only item left after excluding "a2", from group "a" into group
                // "b", which groups[1] reads.
                groups.MoveRange(groups[0].Where(s => s != "a2"), "a", "b");
                Assert.Equal(new[] { "a1" }, groups[1]);
            });
        }

        [Fact]
        public async Task ADownloadRowStopsFollowingItsResourceOnceOffScreen()
        {
            await TestApp.StartApp();
            await UiThread.Instance.Run(() =>
            {
                var guide = App.model.GetContentTiles().First(t => t.title == "Guide (PDF)");
                var cell = new DownloadCell { BindingContext = guide };
                cell.SendAppearing();
                cell.SendDisappearing();
                guide.LinkedContent.BlobResource.FileDownloadStatus = FileDownloadStatus.Paused;
                // The label is read after Paused was set, yet it must still show "Completed". This
                // proves the cell ignored the change after disappearing.
                var shown = cell.statusLabel.Text;
                // The status is put back before asserting, so a failure doesn't leave the started
                // model paused.
                guide.LinkedContent.BlobResource.FileDownloadStatus = FileDownloadStatus.Completed;
                Assert.Equal("Completed", shown);
            });
        }

        [Fact]
        public async Task TheDownloadsPageMovesASharedResourcesTilesOnceAndLetsGoOfThemWhenClosed()
        {
            await TestApp.StartApp();
            await UiThread.Instance.Run<bool>(async () =>
            {
                var page = new DownloadListPage();
                var downloads = (GroupedObservableCollection<FileDownloadStatus, Tile>)page.GetVisualTreeDescendants().OfType<ListView>().Single().ItemsSource;
                var picture = App.model.GetContentTiles().First(t => t.title == "Picture (PNG)").LinkedContent.BlobResource;
                // Rows sums every group's count, so a tile moved between groups leaves the total
                // unchanged while a duplicate raises it.
                int Rows() => downloads.Keys.ToList().Sum(k => downloads.CountKeyGroup(k));
                var rows = Rows();
                picture.FileDownloadStatus = FileDownloadStatus.Downloading;
                picture.FileDownloadStatus = FileDownloadStatus.Completed;
                // After Downloading then Completed, the row total must match, meaning the tile
                // moved once rather than being added twice.
                Assert.Equal(rows, Rows());

                var navigation = new NavigationPage(new ContentPage());
                await navigation.PushAsync(page, false);
                // Pushing then popping the page closes it, which should detach it from resource
                // changes.
                await navigation.PopAsync(false);
                picture.FileDownloadStatus = FileDownloadStatus.Downloading;
                // Counted while the resource is Downloading. A page that still followed changes
                // would show 1 here instead of 0.
                var followed = downloads.CountKeyGroup(FileDownloadStatus.Downloading);
                picture.FileDownloadStatus = FileDownloadStatus.Completed;
                Assert.Equal(0, followed);
                return true;
            });
        }

        [Fact]
        public async Task TheLoadBarsFirstValueCanBeAwaited()
        {
            // The test passes only if the first awaited ProgressTo completes.
            await new ExtendedProgressBar(80).ProgressTo(0.5);
        }

        [Fact]
        public async Task DownloadsThenTheFollowingDownloadsAreAwaitedToTheirEnd()
        {
            await TestApp.StartApp();
            var next = new ProgressNotifier(true, new IDownloadable[] { new Resource { resourceID = -3, resourceUUID = "r-then", fileName = "gone.pdf", bites = 100 } });
            // Then must await next until it finishes, so next.IsCompleted is already true when
            // control returns.
            await new ProgressNotifier().Then(next);
            Assert.True(next.IsCompleted);
        }
    }
}
