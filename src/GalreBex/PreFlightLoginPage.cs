/*
 * Shows a full-screen background image with one centred button. Tapping the button asks for
 * confirmation in a blocking alert and, on Yes, loads the app under the key "uat". Colours and
 * font come from the shared App.model and AppSettings. The layout constraints depend on sizes from
 * earlier passes, so the page forces a relayout whenever it is resized, and it reports itself to
 * NavHelper each time it appears.
 */
using Microsoft.Maui.Controls.Compatibility;

namespace GalreBex
{
    public class PreFlightLoginPage : ContentPage
    {
        private TaskButton OpenAppButton;
        private RelativeLayout layout;
        private Image backgroundImage;

        public PreFlightLoginPage()
		{
            Title = "Pre-Flight Login";
            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetHasNavigationBar(this, true);

            OpenAppButton = new TaskButton(OpenApp)
            {
                Text = "Open Mimetra UAT",
                TextColor = App.model.Colors.DefaultButtonText,
                BackgroundColor = App.model.Colors.DefaultButton,
                CornerRadius = 0,
                HeightRequest = 50,
                FontFamily = AppSettings.defaultTextFont
            };

            layout = new RelativeLayout
            {
                BackgroundColor = App.model.Colors.DefaultBackground,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            backgroundImage = new Image()
            {

                Source = ImageSource.FromFile("loginBackground.jpg"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Aspect = Aspect.AspectFill
            };
            layout.Children.Add(backgroundImage,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((parent) => parent.Width),
                Constraint.RelativeToParent((parent) => parent.Height));

            // The button is half the parent's width and 50 tall, and it is centred by subtracting
            // half its own size. In a 400 by 800 page it is 200 wide at x 100 and y 375. Its own
            // size is read from the previous layout pass, which is why OnSizeAllocated forces a
            // relayout.
            layout.Children.Add(OpenAppButton,
                Constraint.RelativeToParent((parent) => parent.Width / 2 - OpenAppButton.Width / 2),
                Constraint.RelativeToParent((parent) => parent.Height / 2 - OpenAppButton.Height / 2),
                Constraint.RelativeToParent((parent) => parent.Width / 2),
                Constraint.Constant(50));

            Content = layout;
        }

        private async Task OpenApp()
        {
            var text = "Do you want to load the UAT Pre-Flight app?";
            var response = await NavHelper.DisplayBlockingAlert("Pre-Flight", text, "Yes", "Cancel");

            // On Cancel nothing happens and the page stays as it is.
            if (response)
            {
                await App.LoadNewApp("uat");
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            layout.ForceLayout();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            NavHelper.TrackNavigation(this);
        }
    }
}
