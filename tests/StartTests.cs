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
            Assert.True(100 == home.DisplayedTile.tileID, $"tile {home.DisplayedTile.tileID} {home.DisplayedTile.title} {App.model?.Tiles.GetAllObjects().Count()}");
        }
    }
}
