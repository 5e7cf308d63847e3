/*
 * Hosts the menu page as the flyout and a tile page inside a navigation page as the detail,
 * keeping the flyout state and bar colours in step with app state. Initialize must run after
 * construction: it builds the detail, applies the default colours, publishes the navigation and
 * hooks authentication changes to Refresh. MenuLock lets only one open or close request run at a
 * time.
 */
namespace GalreBex;
public class RootPage : FlyoutPage
{
    public MenuPage menuPage;
    private readonly SemaphoreSlim MenuLock;

    public bool IsCustomNavColor { get; private set; } = false;

    public event EventHandler<NavBarColorsChangedEventArgs> NavBarColorsChanged;

    public RootPage()
    {
        SplashLoader.UpdateText("Opening App");
        FlyoutLayoutBehavior = FlyoutLayoutBehavior.SplitOnPortrait;
        IsGestureEnabled = App.model.Defaults.openMenuWithSwipe;
        MenuLock = new(1);

        menuPage = new MenuPage();
        Flyout = menuPage;
    }

    public async Task Initialize()
    {
        // Navigation is cleared while the detail page is built, and set again once the new
        // NavigationPage exists.
        App.Navigation = null;

        TilePage detailPage = await TilePage.Create();
        Detail = new NavigationPage(detailPage);

        ResetNavBarColors();
        NavigationPage.SetHasNavigationBar(Detail, detailPage.DisplayedTile.enableNavBar);
        NavigationPage.SetHasNavigationBar(detailPage, detailPage.DisplayedTile.enableNavBar);

        App.Navigation = NavBarContainer.Navigation;
        Authentication.AuthStateChanged += Refresh;
    }

    public void Refresh(bool resetColors)
    {
        Device.BeginInvokeOnMainThread(() =>
        {
            Task.Run(() => SetSideMenuVisibility(false));
            IsGestureEnabled = App.model.Defaults.openMenuWithSwipe;
            menuPage.ResetMenu();
            if (resetColors)
                ResetNavBarColors();
        });
    }

    /// <summary>
    /// Event-handler form: bar colours are reset only when the user has not set custom ones.
    /// </summary>
    public void Refresh(object sender = null, EventArgs e = null) => Refresh(!IsCustomNavColor);

    public async Task SetSideMenuVisibility(bool shown)
    {
        await MenuLock.WaitAsync();

        // When the flyout is already in the requested state, the lock is released at once.
        // Otherwise it is released only after the main-thread update, so the next request sees the
        // new state.
        if (IsPresented != shown)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsPresented = shown;
                MenuLock.Release();
            });
        }
        else
        {
            MenuLock.Release();
        }
    }

    public async Task ToggleSideMenu()
    {
        // The state is read under the lock too, so a toggle queued behind another sees its result.
        await MenuLock.WaitAsync();
        Device.BeginInvokeOnMainThread(() =>
        {
            IsPresented = !IsPresented;
            MenuLock.Release();
        });
    }

    public void SetNavBarColors(Color barBackgroundColor, Color barTextColor, bool userColors = true)
    {
        Device.BeginInvokeOnMainThread(() =>
        {
            NavigationPage navBar = (NavigationPage)Detail;
            // A null colour leaves that bar colour unchanged; the event below reports the colours
            // actually in effect.
            if (barBackgroundColor != null)
                navBar.BarBackgroundColor = barBackgroundColor;
            if (barTextColor != null)
                navBar.BarTextColor = barTextColor;

            IsCustomNavColor = userColors;
            NavBarColorsChanged?.Invoke(this, new NavBarColorsChangedEventArgs(navBar.BarBackgroundColor, navBar.BarTextColor));
        });
    }

    public void ResetNavBarColors()
    {
        // Passing false marks these as default colours, so the next authentication Refresh resets
        // them again.
        SetNavBarColors(App.model.Colors.ActionBarBackground, App.model.Colors.ActionBarText, false);
    }

    public Color NavBarBackgroundColor => NavBarContainer.BackgroundColor;

    public Color NavBarTextColor => NavBarContainer.BarTextColor;

    public NavigationPage NavBarContainer => (NavigationPage)Detail;
}
