/*
 * Builds the menu's header cell: the logo image sits in a stack painted in the menu header color.
 * Layout centres the logo vertically within AppSettings.MenuBannerHeight by splitting the space
 * left over into equal top and bottom margins. The cell is disabled, so it acts as a fixed banner
 * rather than a selectable row.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Accessibility;

namespace GalreBex;
public class LogoCell : ViewCell
{
    public Image Logo { get; set; }
    StackLayout Section { get; set; }
    int ImageHeight { get; set; }

    public LogoCell()
    {
        ImageHeight = 180;

        ImageSource imsrc;

        imsrc = ImageSource.FromFile(AppSettings.AssetPath + "side_menu_logo.png");

        Logo = new Image()
        {
            Source = imsrc,
            HeightRequest = ImageHeight,
            BackgroundColor = App.model.Colors.MenuHeader
        };

        Section = new StackLayout()
        {
            BackgroundColor = App.model.Colors.MenuHeader,
            Orientation = StackOrientation.Vertical,
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children = { Logo }
        };

        // Disabled so that tapping the header does not select it.
        IsEnabled = false;

        Layout();

        View = Section;
    }


    public void Layout()
    {
        // With a banner height of 240 and the 180-high image, each margin is 30. A banner shorter
        // than 180 gives negative margins.
        Logo.Margin = new Thickness(0, (AppSettings.MenuBannerHeight - ImageHeight) / 2, 0, (AppSettings.MenuBannerHeight - ImageHeight) / 2);

    }

    private void OnOrientationChanged(object sender, DisplayInfoChangedEventArgs args)
    {
        Device.BeginInvokeOnMainThread(() =>
        {
            // Landscape shifts the section 50 to the left with no padding. Portrait shifts it 50
            // up and pads its top by 25, so the logo ends 25 lower than the section's edge.
            if (DeviceDisplay.Current.MainDisplayInfo.Orientation == DisplayOrientation.Landscape)
            {
                Section.Margin = new Thickness(-50, 0, 0, 0);
                Section.Padding = new Thickness(0, -0, 0, 0);
            }
            else
            {
                Section.Margin = new Thickness(0, -50, 0, 0);
                Section.Padding = new Thickness(0, 25, 0, 0);


            }

        });

    }
}
