/*
 * A tile view for when content cannot be loaded. It shows a centred spinner at once, then builds a
 * title, a detail text and a Retry button off the main thread. It picks the message from two
 * checks: internet connectivity and server availability. On the main thread it then swaps the
 * spinner for those controls. Retry reloads the navigation stack when connected; otherwise it
 * plays the OnFail flash-and-shake. The children are placed with RelativeLayout constraints that
 * read each other's sizes, so any size change among them forces a relayout.
 */
using Microsoft.Maui.Controls.Compatibility;

namespace GalreBex;

public class OfflineView : Microsoft.Maui.Controls.Compatibility.RelativeLayout, ITileView
{
    Microsoft.Maui.Controls.Label TitleLabel;
    Microsoft.Maui.Controls.Label DetailLabel;
    TaskButton Retry;
    Microsoft.Maui.Controls.ActivityIndicator Spinner;

    /// <summary>
    /// Colour the Retry text returns to after the fail flash.
    /// </summary>
    Microsoft.Maui.Graphics.Color ButtonTextColor = Microsoft.Maui.Graphics.Colors.Blue;
    /// <summary>
    /// Fraction of the parent width used for the Retry button.
    /// </summary>
    const double RetryButtonWidth = 0.25;

    public string TileAction => "OFFLINE";
    public bool Bounces { get; set; }
    /// <summary>
    /// Starts as the model's tile with ID 0.
    /// </summary>
    public Tile DisplayedTile { get; set; } = App.model.GetTileByID(0);

    /// <summary>
    /// Nothing loads asynchronously, so the view reports itself ready at once.
    /// </summary>
    public Task LoadTask => Task.CompletedTask;

    public string DisplayTitle => "Offline";
    public bool ShowFavouriteTool => false;
    public bool ShowNavBar => true;
    public bool RefreshEnabled => true;

    public OfflineView()
	{
        BackgroundColor = App.model.Colors.DefaultBackground;
        VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
        HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;

        Spinner = new Microsoft.Maui.Controls.ActivityIndicator()
        {
            IsEnabled = true,
            IsRunning = true,
            IsVisible = true
        };

        // Centres the spinner using its own measured size, with a width of 40% of the parent. At a
        // parent width of 500 it is 200 wide at x = 250 - 100 = 150.
        Children.Add(
            Spinner,
            Constraint.RelativeToParent((parent) => { return parent.Width / 2 - (Spinner.Width / 2); }),
            Constraint.RelativeToParent((parent) => { return parent.Height / 2 - (Spinner.Height / 2); }),
            Constraint.RelativeToParent((parent) => { return parent.Width * 0.4; })
        );

        // Runs on a thread-pool thread so the network checks in SetMessage do not hold up the
        // constructor. Only the changes to Children are sent back to the main thread.
        Task.Run(Initialize);
    }

    async Task Initialize()
    {
        TitleLabel = new Microsoft.Maui.Controls.Label
        {
            BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
            FontSize = 26,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
            FontFamily = AppSettings.defaultFont,
            TextColor = App.model.Colors.DefaultText
        };

        DetailLabel = new Microsoft.Maui.Controls.Label
        {
            BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
            FontSize = 18,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            FontFamily = AppSettings.defaultTextFont,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.CenterAndExpand,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill,
            TextColor = App.model.Colors.DefaultText,
            LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap,
            HeightRequest = 120
        };

        Retry = new TaskButton(
            async () =>
            {
                // Connectivity is checked again on each tap, so a tap without a connection just
                // replays the fail animation.
                if (HttpRequest.Client.IsInternetConnected())
                    await NavHelper.RefreshNavStack(true);
                else
                    OnFail();
            }
        )
        {
            Text = "Retry",
            FontSize = 18,
            HeightRequest = 40,
            TextColor = ButtonTextColor,
            BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center
        };

        // The message is set before the controls are added, so they appear with text rather than
        // empty.
        await SetMessage();
        Device.BeginInvokeOnMainThread(() => {
            Spinner.IsEnabled = false;
            Spinner.IsRunning = false;
            Spinner.IsVisible = false;

            // The title is 70% of the parent width and centred on 40% of the height. At a parent
            // height of 1000, its centre sits at y = 400.
            Children.Add(
                TitleLabel,
                Constraint.RelativeToParent((parent) => { return parent.Width / 2 - (TitleLabel.Width / 2); }),
                Constraint.RelativeToParent((parent) => { return parent.Height * 0.8 / 2 - (TitleLabel.Height / 2); }),
                Constraint.RelativeToParent((parent) => { return parent.Width * 0.7; })
            );

            // Sits 15 px below the title's bottom edge. It depends on the title's measured Y and
            // Height, which is why size changes force a relayout.
            Children.Add(
                DetailLabel,
                Constraint.RelativeToParent((parent) => { return parent.Width / 2 - (DetailLabel.Width / 2); }),
                Constraint.RelativeToParent((parent) => { return TitleLabel.Y + TitleLabel.Height + 15; }),
                Constraint.RelativeToParent((parent) => { return parent.Width * 0.7; })
            );

            // Centred from the parent width alone. At width 400 the button is 100 wide at x = 200
            // - 50 = 150, directly below the detail text.
            Children.Add(
                Retry,
                Constraint.RelativeToParent((parent) => { return parent.Width / 2 - (parent.Width * RetryButtonWidth / 2); }),
                Constraint.RelativeToParent((parent) => { return DetailLabel.Y + DetailLabel.Height; }),
                Constraint.RelativeToParent((parent) => { return parent.Width * RetryButtonWidth; }));

            // Watches all three controls, because each placement reads a sibling's size.
            TitleLabel.PropertyChanged += UpdateConstraintsBasedOnWidth;
            DetailLabel.PropertyChanged += UpdateConstraintsBasedOnWidth;
            Retry.PropertyChanged += UpdateConstraintsBasedOnWidth;
        });
    }

    async Task SetMessage(bool animate = false)
    {
        // No connection gives "You're Offline". A connection with AreAppServersAvailable returning
        // true gives the technical-difficulties text. A connection with it returning false gives
        // the network-issues text.
        if (HttpRequest.Client.IsInternetConnected())
        {
            if (await HttpRequest.Client.AreAppServersAvailable())
            {
                TitleLabel.Text = "How Embarassing";
                DetailLabel.Text = "We are currently experiencing technical difficulties and are working very hard to bring the mothership back online. We will be back in the sky shortly.";
            }
            else
            {
                TitleLabel.Text = "Can't Phone Home";
                DetailLabel.Text = "Are you experiencing network issues?\nHave a chat with your network administrator to see what the problem could be...";
            }
        }
        else
        {
            TitleLabel.Text = "You're Offline";
            DetailLabel.Text = "Where is the stuff?\nWe're going to need a connection to the mothership before we can beam in the stuff.";
        }

        // Only Refresh passes true, so each refresh also plays the fail animation on the button.
        if (animate)
            OnFail();
    }

    // Until Initialize has built the labels and button, Initialize sets the message itself.
    public Task Refresh(Tile newTile) => Retry == null ? Task.CompletedTask : SetMessage(true);

    /// <summary>
    /// Clears Busy so the button can be tapped again. It then shows the negative colour, shakes,
    /// waits 500 ms and restores ButtonTextColor, all on the main thread.
    /// </summary>
    public void OnFail() => Device.BeginInvokeOnMainThread(async () =>
    {
        Retry.Busy = false;
        Retry.TextColor = App.model.Colors.ButtonNegative;

        await ShakeAnimation.Shake(Retry);
        await Task.Delay(500);

        Retry.TextColor = ButtonTextColor;
    });

    public void UpdateConstraintsBasedOnWidth(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Width or Height changes force the parent RelativeLayout to lay out again, since
        // those are the values the sibling constraints read.
        if (sender is View view)
            if (e.PropertyName == "Width" || e.PropertyName == "Height")
                if (view.Parent is Microsoft.Maui.Controls.Compatibility.RelativeLayout layout)
                    layout.ForceLayout();
    }
}
