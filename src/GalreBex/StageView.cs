/*
 * A web view that renders a stage's tiles as HTML generated from a Razor model. It re-renders
 * itself when a child tile's availability window opens or closes. Refresh takes the tile's linked
 * stage, or the stage with ID 0, builds the model and sets the generated HTML as the source. It
 * then schedules one-shot timers for each future start or end date of the stage's child tiles.
 * Each timer calls Refresh again on the main thread, which schedules the remaining dates anew.
 */
using HybridWebView = LordeBex.ViewModels.CustomModels.HybridWebView;
using LordeBex.ViewModels.CSHTML;

namespace GalreBex;

public class StageView : HybridWebView, ITileView, IHybridWebViewContainer
{
    Dictionary<string, Timer> UpdateTimers;
    RazorModel Model;

    public string TileAction => "LINKTOSTAGE";

    public HybridWebView WebView => this;
    public string DisplayTitle => DisplayedTile.DisplayTitle;
    public bool ShowFavouriteTool => DisplayedTile.enableFavouriteTool;
    public bool ShowNavBar => DisplayedTile.enableNavBar;
    public bool RefreshEnabled => DisplayedTile.enablePullToRefresh;

    StageStyle style;
    Stage stage;
    public StageView(Tile tile)
	{
        DisplayedTile = tile;
        HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
        VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
        Margin = new Microsoft.Maui.Thickness(0, 0, 0, 0);
        Refresh(tile);
    }

    public Task Refresh(Tile newTile)
    {
        // A tile with no linked stage falls back to the stage with ID 0.
        stage = newTile.LinkedStage ?? App.model.Stages.GetObjectByID(0)!;
        style = stage.StageStyle;

        Model = new RazorModel(newTile);
        DisplayedTile = newTile;

        var writer = new LordeBex.ViewModels.CSHTML.StageView()
        {
            Model = Model
        };

        var Contents = writer.GenerateString();

        StartUpdateTimers();

        Source = new Microsoft.Maui.Controls.HtmlWebViewSource() { Html = Contents };
        return LoadTask;
    }

    void StartUpdateTimers()
    {
        // Keyed by the raw date string, so tiles that share a date share one timer.
        UpdateTimers = new Dictionary<string, Timer>();

        foreach (Tile tile in stage.ChildTiles)
        {
            TryAddUpdateTimer(tile, tile.availableStartDate);
            TryAddUpdateTimer(tile, tile.availableEndDate);
        }
    }

    void TryAddUpdateTimer(Tile tile, string date)
    {
        if (!string.IsNullOrEmpty(date) && !UpdateTimers.ContainsKey(date))
        {
            var startDate = DateUtil.ToDateTime(date);
            var currentDate = DateUtil.ServerTimeNow;

            // The 2-second margin lets the re-render run just after the boundary has passed. For a
            // date of 12:00:00 and a time now of 11:59:50, the timer fires after 12 s.
            startDate = startDate.AddSeconds(2);
            // Dates already passed get no timer.
            if (startDate > currentDate)
            {
                var timeSpan = startDate - currentDate;
                try
                {
                    // A period of -1 makes the timer fire once. A due time above the Timer limit
                    // of about 49.7 days makes the constructor throw, which the catch below logs.
                    UpdateTimers.Add(date, new Timer(o => Device.BeginInvokeOnMainThread(() =>
                    {
                        // The callback runs on a thread-pool thread, so the re-render, using the
                        // tile from the current model, is sent to the main thread.
                        Refresh(Model.tile);
                        UpdateTimers.Remove(date);
                    }), null, Convert.ToInt64(timeSpan.TotalMilliseconds), -1L));

                }
                catch (Exception e)
                {
                    // Such a tile simply gets no automatic re-render.
                    Logger.Debug(e, "Refresh timer on date restricted tile with ID: " + tile.tileID + " fell outside of max wait time.");
                }
            }
        }
    }
}
