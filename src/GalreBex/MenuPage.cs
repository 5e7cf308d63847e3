/*
 * Builds the flyout menu as a scrolling stack: a logo cell, then one cell per side-menu item that
 * passes its feature, login or entitlement check. ResetMenu throws away and rebuilds the whole
 * content on each call.
 */
using GalreBex.ViewModels.Cells;
using LordeBex.ViewModels.CustomModels;

namespace GalreBex;
public class MenuPage : ContentPage
{
	StackLayout     MenuStackLayout;

	public MenuPage()
	{
		IconImageSource = AppSettings.AssetPath + "menu.png";
		Title = "Menu";
		ResetMenu();
	}

	#region METHODS

	public void ResetMenu()
	{
		BackgroundColor = App.model.Colors.MenuBackground;

		MenuStackLayout = new()
		{
			Spacing = 10,
			VerticalOptions = LayoutOptions.FillAndExpand,
		};

		MenuStackLayout.Add(new ContentView()
	    {
			Content = new LogoCell().View
		});

		// Items are added in ascending sortOrder; an item whose enumText matches no case below is
		// always shown.
		foreach (var menuItem in App.model.SideMenuItems.GetAllObjects().OrderBy(s => s.sortOrder))
		{
			bool show = false;
			switch (menuItem.enumText)
			{
				case "NOTES":
					show = AppSettings.NotesEnabled;
				break;
				case "DOWNLOADS":
					show = AppSettings.DownloadsEnabled;
				break;
				case "PURCHASES":
					// Purchases appear only when a user is authenticated and purchases are enabled
					// in settings.
					show = !Authentication.Authenticated ? false : AppSettings.PurchaseEnabled;
				break;
				case "PREFLIGHT_LOGIN":
					show = AppSettings.PreFlightModeEnabled;
				break;
				case "NAVTO":
					// A NAVTO item with no tile stays hidden.
					show = menuItem.Tile == null ? false : menuItem.Tile.IsEntitledForVisibility;
				break;
				default:
					show = true;
				break;
			}

			if (show)
			{
				MenuCell cell = new MenuCell(menuItem);
				MenuStackLayout.Children.Add(cell);
			}
		}

		ScrollView scrollView = new()
		{
			Content = MenuStackLayout,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Padding = new Thickness(0, 0, 0, 10),
		};

		Content = scrollView;
	}
	#endregion
}
