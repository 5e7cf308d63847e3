/*
 * Builds a list row from whatever item it is bound to: a thumbnail on the left, the decoded title
 * in the middle and a tinted tap icon on the right, all in one horizontal stack. The title text
 * and the thumbnail source come from bindings, so one cell can be reused for any item. The parts
 * are public fields, so subclasses such as the favourites cell can reach them and add their own
 * context actions.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Data.Common;
using CommunityToolkit.Maui.Behaviors;

namespace GalreBex;

public class ListViewCell : ViewCell
{
    public Label nameLabel;
    public StackLayout textDetailStack;
    public StackLayout imgStack;
    public Grid imgContainer;
    public StackLayout cellLayout;

    public ListViewCell()
    {
        nameLabel = new Label
        {
            FontFamily = AppSettings.defaultFont,
            FontSize = 18,
            TextColor = App.model.Colors.ListPageText
        };

        nameLabel.SetBinding(Label.TextProperty, "titleUrlDecoded");

        // Overrides the 18 set above: the platform's medium named size is used for the first and
        // third platform cases (iOS and WinPhone), while Android keeps 18.
        nameLabel.FontSize = Device.OnPlatform(
                                    Device.GetNamedSize(NamedSize.Medium, nameLabel),  // This is iOS
                                    18,
                                    Device.GetNamedSize(NamedSize.Medium, nameLabel));

        textDetailStack = new StackLayout
        {
            Padding = new Thickness(15, 0, 0, 0),
            Spacing = 0,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Center,
            Children = { nameLabel },
        };

        var tapImage = new Image {
                    Source = AppSettings.AssetPath + "tap.png",
                    HorizontalOptions = LayoutOptions.End,
                    HeightRequest = 14,
                };

        var tintBehavior = new IconTintColorBehavior { TintColor = App.model.Colors.ListPageText };
        tapImage.Behaviors.Add(tintBehavior);

        Image img = new Image {
                    Aspect = Aspect.AspectFit,
                };
        // A nested binding path, so an item whose ThumbnailImage is null leaves the image without
        // a source instead of failing.
        img.SetBinding(Image.SourceProperty, "ThumbnailImage.FilePath");

        // A fixed, clipped 80-wide box gives every thumbnail the same width, so the titles line
        // up; AspectFit scales the image inside the box.
        imgContainer = new Grid
        {
            WidthRequest = 80,
            MinimumWidthRequest = 80,
            Children =
                {
                    img,
                },
            HorizontalOptions = LayoutOptions.Start,
            IsClippedToBounds = true,
        };

        cellLayout = new StackLayout
        {
            Spacing = 0,
            Padding = new Thickness(10, 5, 10, 5),
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children = {
                    imgContainer,
                    textDetailStack,
                    tapImage,
                },
        };

        View = cellLayout;
    }
}
