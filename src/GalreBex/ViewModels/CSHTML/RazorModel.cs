using GalreBex;

namespace LordeBex.ViewModels.CSHTML
{
    /// <summary>
    /// What the stage page is written from: the tile's stage (stage 0 when it links to none).
    /// </summary>
    public class RazorModel
    {
        public RazorModel(Tile tile)
        {
            this.tile = tile;
            Stage = tile.LinkedStage ?? App.model.Stages.GetObjectByID(0);
        }

        public Tile tile { get; }

        public Stage Stage { get; }

        public string Title => Stage.title ?? tile.DisplayTitle;

        public string Styles => Stage.ParsedStyles();

        public string Actions => Stage.ParsedActions();

        /// <summary>
        /// One cell per tile the account may see and that is available now, in stage order.
        /// </summary>
        public IEnumerable<string> TilesHTML => Stage.Children.Select(child => child.TileHTML()).Where(html => html != "");
    }
}
