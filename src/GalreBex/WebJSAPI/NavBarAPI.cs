/*
 * Controls the navigation bar for web scripts. Visibility goes through NavHelper, colors through
 * App.RootPage, and the title through the displayed TilePage. Reset restores both the colors and
 * the title. HandleRequest runs synchronously and returns a completed task with no result.
 */
namespace GalreBex.WebJSAPI;

using System.Collections.Specialized;
using Microsoft.Maui.Graphics;

public class NavBarAPI : IJSInvokeable
{
	public void Toggle()
	{
		NavHelper.ToggleNavBar();
	}

	public void Show()
	{
		NavHelper.ShowNavBar();
	}

	public void Hide()
	{
		NavHelper.HideNavBar();
	}

	public void SetColors(Color? backgroundColor, Color? textColor)
	{
		// A null color is passed through unchanged, along with true as the third argument.
		App.RootPage.SetNavBarColors(backgroundColor, textColor, true);
	}

	public void ResetColors()
	{
		App.RootPage.ResetNavBarColors();
	}

	public void Reset()
	{
		ResetColors();
		ResetTitle();
	}

	public void SetTitle(string title)
	{
		// Titles change only when the displayed page is a TilePage.
		if(NavHelper.CurrentDisplayedPage() is TilePage page)
			page.SetTitle(title);
	}

	public void ResetTitle()
	{
		if(NavHelper.CurrentDisplayedPage() is TilePage page)
			page.ResetTitle();
	}

	public Task<JSResult> HandleRequest(Queue<String> invocationList, NameValueCollection args, MimetraAPI? caller = null)
	{
		JSResult? result = null;

		invocationList.TryDequeue(out String? nextCall);

        switch (nextCall)
		{
            case "toggle":
                Toggle();
                break;

			case "show":
				Show();
				break;

			case "reset":
				Reset();
				break;

			case "hide":
				Hide();
				break;

			case "setTitle":
				// A missing title becomes an empty string rather than null.
				SetTitle(args["title"] ?? "");
				break;

			case "resetTitle":
				ResetTitle();
				break;

			case "setColors":
				Color? background = null;
				Color? text = null;
				// Colors arrive as hex strings such as "#FF0000". An empty or missing value leaves
				// that color null.
				if(!String.IsNullOrEmpty(args["backgroundColor"]))
					background = Color.FromHex(args["backgroundColor"]);

				if(!String.IsNullOrEmpty(args["textColor"]))
					text = Color.FromHex(args["textColor"]);

				SetColors(background, text);
				break;

			case "resetColors":
				ResetColors();
				break;

			default:
				throw new MissingMemberException($"AuthenticationAPI does not contain member: {nextCall}");
		}

		return Task.FromResult(result)!;
	}
}
