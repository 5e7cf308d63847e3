namespace GalreBex
{
    /// <summary>
    /// A view that a TilePage hosts for one tile (stage, content, policy, browser, offline, loader).
    /// </summary>
    public interface ITileView
    {
        Tile DisplayedTile { get; set; }
        string TileAction { get; }
        string DisplayTitle { get; }
        bool ShowFavouriteTool { get; }
        bool ShowNavBar { get; }
        bool RefreshEnabled { get; }
        bool Bounces { get; set; }
        Task LoadTask { get; }
        Task Refresh(Tile newTile);
    }

    /// <summary>
    /// A page that handles the back button itself: GoBack runs BackAction when set, else pops.
    /// </summary>
    public interface IBackButtonOverridden
    {
        Action BackAction { get; set; }
        void GoBack();
    }
}
