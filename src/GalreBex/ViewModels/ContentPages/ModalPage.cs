using GalreBex;

namespace LordeBex.Shared.ViewModels.ContentPages
{
    /// <summary>
    /// Page shown as the root of a modal NavigationPage; with a close button its toolbar closes the modal.
    /// </summary>
    public class ModalPage : ContentPage
    {
        public ModalPage(bool hasCloseButton)
        {
            NavigationPage.SetBackButtonTitle(this, "");
            if (hasCloseButton)
                ToolbarItems.Add(new ToolbarItem { Text = "Close", Order = ToolbarItemOrder.Primary, Priority = 0, Command = new Command(Close) });
        }

        public void Close() => NavHelper.GoBack(true);

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (Content is ITileView view && view.DisplayedTile != null)
                Title = view.DisplayTitle;
        }
    }
}
