/*
 * A policy page that stacks a content web view, a one-pixel divider, an acceptance label and an
 * Accept button. Refresh asks the current account whether the tile's policy was accepted. If it
 * was, the label shows the acceptance date. If not, the button stays disabled and grey until the
 * web view reports a scroll to the bottom; Accept then records the acceptance and navigates back.
 * The tile, bounce setting and load task are those of the wrapped web view.
 */
namespace GalreBex;

public class PolicyView : Microsoft.Maui.Controls.StackLayout, ITileView, IHybridWebViewContainer
{
    GalreBex.ViewModels.ContentView ContentWebView;
    private PolicyAcceptance policyAcceptance;
    private Microsoft.Maui.Controls.BoxView divider;
    private Microsoft.Maui.Controls.Label acceptanceLabel;
    private Microsoft.Maui.Controls.Button acceptButton;
    /// <summary>
    /// Kept so the next Refresh can detach the Clicked handler bound to the previous tile.
    /// </summary>
    private EventHandler acceptHandler;

    public string TileAction => "LINKTOPOLICY";

    public LordeBex.ViewModels.CustomModels.HybridWebView WebView => ContentWebView;
    public Task LoadTask => ContentWebView.LoadTask;

    public string DisplayTitle => DisplayedTile.DisplayTitle;
    public bool ShowFavouriteTool => DisplayedTile.enableFavouriteTool;
    public bool ShowNavBar => DisplayedTile.enableNavBar;
    public bool RefreshEnabled => false;

    /// <summary>
    /// Reads and writes go straight to the wrapped web view, which owns the tile.
    /// </summary>
    public Tile DisplayedTile { set => ContentWebView.DisplayedTile = value; get => ContentWebView.DisplayedTile; }
    public bool Bounces { get => ContentWebView.Bounces; set => ContentWebView.Bounces = value; }

    public PolicyView(Tile tile)
	{
        ContentWebView = new GalreBex.ViewModels.ContentView(tile);

        divider = new Microsoft.Maui.Controls.BoxView()
        {
            BackgroundColor = App.model.Colors.DefaultInactive,
            HeightRequest = 1,
            Margin = 0
        };

        acceptanceLabel = new Microsoft.Maui.Controls.Label()
        {
            TextColor = App.model.Colors.DefaultText,
            BackgroundColor = App.model.Colors.DefaultBackground,
            FontFamily = AppSettings.defaultTextFont,
            FontSize = 14,
            HeightRequest = 70,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            Margin = new Microsoft.Maui.Thickness(15, 0)
        };

        // The button starts disabled in the inactive colour; only the bottom-scroll handler
        // enables it.
        acceptButton = new Microsoft.Maui.Controls.Button()
        {
            HeightRequest = 60,
            IsEnabled = false,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill,
            BackgroundColor = App.model.Colors.DefaultInactive,
            TextColor = App.model.Colors.ButtonPositiveText,
            Text = "Accept",
            CornerRadius = 0,
            BorderWidth = 0,
            FontFamily = AppSettings.defaultFont
        };

        // Runs before the children are added. It needs the label and button created above, because
        // it writes to both.
        Refresh(tile);

        Spacing = 0;
        Orientation = Microsoft.Maui.Controls.StackOrientation.Vertical;
        BackgroundColor = App.model.Colors.DefaultBackground;
        Children.Add(ContentWebView);
        Children.Add(divider);
        Children.Add(acceptanceLabel);
        Children.Add(acceptButton);
	}

    public Task Refresh(Tile newTile)
    {
        // A null result means the account has no acceptance recorded for this tile.
        policyAcceptance = Authentication.CurrentAccount.AcceptedPolicies.GetPolicyAcceptanceForTile(newTile);
        if (policyAcceptance == null)
        {
            acceptanceLabel.Text = "↓ Scroll to bottom to accept ↓";
            // The Clicked handler of an earlier Refresh is replaced, so Accept runs once, for
            // this tile.
            acceptButton.Clicked -= acceptHandler;
            acceptHandler = async (object? sender, EventArgs e) =>
            {
                // The button shows the pressed colour for 100 ms, then the positive colour. The
                // acceptance is recorded, and after a further 50 ms the page navigates back.
                acceptButton.BackgroundColor = App.model.Colors.ButtonPositivePressed;
                await Task.Delay(100);
                acceptButton.BackgroundColor = App.model.Colors.ButtonPositive;
                Authentication.CurrentAccount.AcceptedPolicies.AcceptPolicyTile(newTile);
                await Task.Delay(50);
                NavHelper.GoBack(true);
            };
            acceptButton.Clicked += acceptHandler;

            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            EventHandler<ScrolledEventArgs> scrollToBottomHandler = null;
            scrollToBottomHandler = (object? sender, ScrolledEventArgs e) =>
            {
                acceptanceLabel.Text = "By clicking Accept, you are agreeing to all terms and conditions set out in the above policy agreement.";
                acceptButton.BackgroundColor = App.model.Colors.ButtonPositive;
                acceptButton.IsEnabled = true;

                // Unsubscribes after the first bottom event, so the label and button are updated
                // only once.
                ContentWebView.ScrolledToBottom -= scrollToBottomHandler;
            };

            ContentWebView.ScrolledToBottom += scrollToBottomHandler;
        }
        else
        {
            // The stored dateTimeCreated string is parsed and then reformatted for display.
            acceptanceLabel.Text = $"The above policy was accepted on {DateUtil.ToPrettyDate(DateUtil.ToDateTime(policyAcceptance.dateTimeCreated))}";
        }

        // The returned task is the web view's own refresh of the new tile.
        return ContentWebView.Refresh(newTile);
    }
}
