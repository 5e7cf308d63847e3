/*
 * Wraps a Button and a spinner laid over it in one layout. A click runs the supplied async action
 * while the button is disabled and blank and the spinner shows, then restores it. Busy is the
 * shared switch between these states, and it puts back the last value given to Text. Many
 * Button-like properties hide the layout's own and forward to the inner button, so setting them
 * styles the button rather than the container.
 */
using System.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Compatibility;

namespace GalreBex;

public class TaskButton : RelativeLayout, INotifyPropertyChanged
{
    private Button button;
    private ActivityIndicator spinner;

    /// <summary>
    /// This is null when the parameterless constructor is used; no click handler is attached then,
    /// and clicking does nothing.
    /// </summary>
    private readonly Func<Task> ButtonAction;
    protected Task CurrentTask;

    private bool _Busy;
    private string _Text;

    public int MinimumDelay { get; set; } = 1500;

    public TaskButton()
    {
        Initialize();
    }

    /// <summary>
    /// Adapts a synchronous action to the Func&lt;Task&gt; form. An exception it throws surfaces
    /// from ButtonAction() inside the try in HandleOnClick and is logged, but Busy then clears
    /// without waiting for MinimumDelay.
    /// </summary>
    public TaskButton(Action action) : this(() => { action(); return Task.CompletedTask; })
    {
    }

    public TaskButton(Func<Task> action)
    {
        ButtonAction = action;
        Initialize();
    }

    private void Initialize()
    {
        button = new Button()
        {
            Text = "",
            TextColor = App.model.Colors.DefaultButtonText,
            BackgroundColor = App.model.Colors.DefaultButton,
            CornerRadius = 0,
            FontFamily = AppSettings.defaultFont,
            HeightRequest = 40,
        };

        if (ButtonAction != null)
        {
            button.Clicked += HandleOnClick;
        }

        spinner = new ActivityIndicator
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            IsRunning = true,
            BackgroundColor = Colors.Transparent,
            Color = App.model.Colors.DefaultButtonText,
            IsVisible = false
        };

        // The button fills the whole layout.
        Children.Add(button,
            Constraint.Constant(0), Constraint.Constant(0),
            Constraint.RelativeToParent((parent) => parent.Width),
            Constraint.RelativeToParent((parent) => parent.Height));

        // The spinner is a centred square three quarters of the layout's height. For a 200×40
        // button it is 30×30 at (85, 5).
        Children.Add(spinner, 
            Constraint.RelativeToParent((parent) => parent.Width/2 - parent.Height * 0.75 /2), 
            Constraint.RelativeToParent((parent) => parent.Height/2 - parent.Height * 0.75 /2), 
            Constraint.RelativeToParent((parent) => parent.Height * 0.75), 
            Constraint.RelativeToParent((parent) => parent.Height * 0.75));
    }

    private async void HandleOnClick(object Sender, EventArgs e)
    {
        Busy = true;
        // Busy lasts at least MinimumDelay milliseconds even when the action ends at once, so the
        // spinner never just flickers. A failed action is logged and the button is usable again.
        try
        {
            await Task.WhenAll( Task.Delay(MinimumDelay), ButtonAction() );
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
        Busy = false;
    }

    public bool Busy
    {
        get
        {
            return _Busy;
        }
        set
        {
            if (_Busy != value)
            {
                // The visual changes are posted to the main thread, while _Busy is updated at
                // once, so the getter reports the new state before the button visibly changes.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ForceLayout();

                    button.IsEnabled = !value;
                    spinner.IsVisible = value;
                    // The text is blanked while busy so only the spinner shows. It is restored
                    // from _Text rather than button.Text, because button.Text is empty by then.
                    button.Text = value ? "" : _Text;
                });
                _Busy = value;
            }
        }
    }

    public double FontSize
    {
        get => button.FontSize;
        set => button.FontSize = value;
    }

    public bool IsFocused => button.IsFocused;

    public LayoutOptions HorizontalOptions
    {
        get => button.HorizontalOptions;
        set => button.HorizontalOptions = value;
    }

    public LayoutOptions VerticalOptions
    {
        get => button.VerticalOptions;
        set => button.VerticalOptions = value;
    }

    public bool IsEnabled
    {
        get => button.IsEnabled;
        set => button.IsEnabled = value;
    }

    public string Text
    {
        get => button.Text;
        set {
            // This is kept separately so Busy can restore the label after blanking the button.
            _Text = value;
            button.Text = value;
        }
    }

    public Color TextColor
    {
        get => button.TextColor;
        set
        {
            // The spinner follows the text color, so the spinner and the label always share one
            // color.
            spinner.Color = value;
            button.TextColor = value;
        }
    }

    public Color BackgroundColor
    {
        get => button.BackgroundColor;
        set => button.BackgroundColor = value;
    }

    public double Opacity
    {
        get => button.Opacity;
        set => button.Opacity = value;
    }

    public int CornerRadius
    {
        get => button.CornerRadius;
        set => button.CornerRadius = value;
    }

    /// <summary>
    /// Hides the base property so that changing the requested size also forces the layout
    /// constraints above to be worked out again.
    /// </summary>
    public new double HeightRequest
    {
        get => base.HeightRequest;
        set
        {
            base.HeightRequest = value;
            ForceLayout();
        }
    }

    public new double WidthRequest
    {
        get => base.WidthRequest;
        set
        {
            base.WidthRequest = value;
            ForceLayout();
        }
    }

    public string FontFamily
    {
        get => button.FontFamily;
        set => button.FontFamily = value;
    }

    public bool Focus()
    {
        return button.Focus();
    }
}
