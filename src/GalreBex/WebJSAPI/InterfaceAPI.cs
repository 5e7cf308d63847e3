/*
 * Lets web scripts control the app's navigation UI: side menu, nav bar, pull-to-refresh, page
 * refreshes, a dark-mode query and alerts. Most methods forward to NavHelper. HandleRequest maps
 * each name taken from the queue to one of these methods, and hands "navBar" calls to NavBarAPI
 * along with the rest of the queue.
 */
namespace GalreBex.WebJSAPI;

using System.Collections.Specialized;

public class InterfaceAPI : IJSInvokeable
{
	/// <summary>
	/// The value is read from the app's color model on each access rather than stored.
	/// </summary>
	public bool IsDarkMode { get => App.model.Colors.InDarkMode; }

	public readonly NavBarAPI NavBar;
	

	public InterfaceAPI()
	{
		NavBar				= new();
	}

	public async Task ToggleSideMenu()
	{
		await NavHelper.ToggleSideMenu();
	}

	public async Task ShowSideMenu()
	{
		await NavHelper.ShowSideMenu();
	}

	public async Task HideSideMenu()
	{
		await NavHelper.HideSideMenu();
	}

	public void EnablePullToRefresh()
	{
		// Only a TilePage has this setting; any other displayed page is left unchanged.
		if(NavHelper.CurrentDisplayedPage() is TilePage page)
			page.RefreshEnabled = true;
	}

	public void DisablePullToRefresh()
	{
		if(NavHelper.CurrentDisplayedPage() is TilePage page)
			page.RefreshEnabled = false;
	}

	public async Task Refresh()
	{
		await NavHelper.RefreshNavStack(false);
	}

	public async Task RefreshHome(bool doSync)
	{
		await NavHelper.RefreshHome(doSync);
	}

	/// <summary>
	/// A null page falls back to the page on screen. A TilePage reloads through its own Refresh,
	/// while any other page only has its layout redone.
	/// </summary>
	public async Task RefreshPage(Page? page)
	{
		page ??= NavHelper.CurrentDisplayedPage();

		if(page is TilePage tilePage)
		{
			await tilePage.Refresh();
		}
		else
		{
			page.ForceLayout();
		}
	}

	public async Task RefreshOtherPages(Page? pageToAvoid)
	{
		// Pages are compared by reference. A null pageToAvoid excludes none, so every page in the
		// stack is refreshed one after another.
		foreach(var page in NavHelper.NavigationStack)
		{
			if(page != pageToAvoid)
			{
				await RefreshPage(page);
			}
		}
	}

	public void DisplayAlert(string title, string message, string buttonText)
	{
		NavHelper.DisplayAlert(title, message, buttonText);
	}

	public async Task<bool> DisplayPrompt(string title, string message, string buttonTextTrue, string buttonTextFalse)
	{
		return await NavHelper.DisplayBlockingAlert(title, message, buttonTextTrue, buttonTextFalse);
	}

	public async Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI? caller = null)
	{
		JSResult? result = null;

		invocationList.TryDequeue(out String? nextCall);

		switch (nextCall)
		{
			case "navBar":
				result = await NavBar.HandleRequest(invocationList, args, caller);
				break;

			case "refresh":
				await Refresh();
				break;

			case "refreshHome":
		    	// Only the exact string "true" enables sync. "True" or a missing value counts as
		    	// false.
		    	await RefreshHome(args["doSync"] == "true");
				break;

			case "refreshCurrentPage":
				// The page is looked up from the calling script. If none is found, RefreshPage
				// falls back to the displayed page.
				await RefreshPage(NavHelper.GetTilePageForAPI(caller));
				break;

			case "refreshOtherPages":
				await RefreshOtherPages(NavHelper.GetTilePageForAPI(caller));
				break;

			case "isInDarkMode":
				result = IsDarkMode.ToJSResult();
				break;

			case "toggleSideMenu":
				await ToggleSideMenu();
				break;

			case "showSideMenu":
				await ShowSideMenu();
				break;

			case "hideSideMenu":
				await HideSideMenu();
				break;

			case "toggleNavBar":
				// The old top-level nav bar calls still perform their action, then throw
				// JSDeprecatedException naming the replacement call.
				NavBar.Toggle();
				throw new JSDeprecatedException("Mimetra.interface.navBar.Toggle()");

			case "showNavBar":
				NavBar.Show();
				throw new JSDeprecatedException("Mimetra.interface.navBar.Show()");

			case "hideNavBar":
				NavBar.Hide();
				throw new JSDeprecatedException("Mimetra.interface.navBar.Hide()");

			case "disablePullToRefresh":
				DisablePullToRefresh();
				break;

			case "enablePullToRefresh":
				EnablePullToRefresh();
				break;

			case "displayAlert":
				// DisplayAlert is not awaited and sets no result. displayPrompt, by contrast,
				// awaits the user's choice and returns it as a bool.
				DisplayAlert(args["title"]!, args["message"]!, args["buttonText"]!);
				break;

			case "displayPrompt":
				result = (await DisplayPrompt(
					args["title"]!, 
					args["message"]!, 
					args["buttonTextTrue"]!, 
					args["buttonTextFalse"]!))
					.ToJSResult();
				break;

			default:
				throw new MissingMemberException($"InterfaceAPI does not contain member: {nextCall}");
		}

		return result!;
	}
}
