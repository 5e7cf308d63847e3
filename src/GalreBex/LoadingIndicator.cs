/*
 * Shows a rounded, centred frame holding a running spinner next to a "Loading..." label. Its
 * colors are read from the app model's palette once, in the constructor, so a palette change later
 * does not reach an instance that already exists. Everything is transparent except the frame
 * background, which gives the pill its color.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;


namespace GalreBex;
public class LoadingIndicator : Frame
{
    private ActivityIndicator activityIndicator;
    private Label LoadLabel;
    private StackLayout labelStack;

    public LoadingIndicator() : base()
    {
        activityIndicator = new ActivityIndicator { VerticalOptions = LayoutOptions.Center, IsRunning = true, BackgroundColor = Colors.Transparent};
        // The 3-unit top margin moves the text down relative to the spinner next to it.
        LoadLabel = new Label { VerticalOptions = LayoutOptions.Center, FontFamily = AppSettings.defaultTextFont, TextColor = App.model.Colors.DefaultText , Text = "Loading...", BackgroundColor = Colors.Transparent, Margin = new Thickness( 0, 3, 0, 0) };
        labelStack = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        HeightRequest=  30,
                        BackgroundColor = Colors.Transparent
                    };
        labelStack.Children.Add(activityIndicator); 
        labelStack.Children.Add(LoadLabel);
        // Centre options on both the frame and the inner stack keep the pill sized to its content
        // in the middle of its parent.
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;
        BackgroundColor = App.model.Colors.DefaultBackground;
        CornerRadius = 17;
        Padding = new Thickness(8, 2, 8, 2);
        Content = labelStack;
    }
}
