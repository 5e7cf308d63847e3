/*
 * Exposes screen state to web scripts: sleep prevention, full-screen mode and the orientation
 * lock, all backed by ScreenService. Full-screen requests also set the flag on the calling
 * TilePage. Only a caller that NavHelper.IsTopPage reports as top changes ScreenService's
 * full-screen state.
 */
namespace GalreBex.WebJSAPI;

using System.Collections.Specialized;
using GalreBex;

public class ScreenAPI : IJSInvokeable
{
	public bool IsSleepAllowed		{ get => ScreenService.IsSleepAllowed; }
	
	public bool IsFullScreen		{ get => ScreenService.IsFullScreen; }
	
	/// <summary>
	/// Writes go straight to ScreenService, so a lock set here stays until it is reset or changed.
	/// </summary>
	public OrientationLock OrientationLock
	{
		get => ScreenService.OrientationLock;
		set => ScreenService.OrientationLock = value;
	}

	public void EnterFullScreen()
	{
		if(NavHelper.CurrentDisplayedPage() is TilePage page)
			page.IsFullScreen = true;
		
		ScreenService.EnterFullScreen();
	}

	public void ExitFullScreen()
	{
		if(NavHelper.CurrentDisplayedPage() is TilePage page)
			page.IsFullScreen = false;

		ScreenService.ExitFullScreen();
	}

	public void PreventSleep() => ScreenService.PreventSleep();

	public void AllowSleep() => ScreenService.AllowSleep();

	public void ResetOrientation()
	{
		// This restores the lock stored in AppSettings rather than unlocking rotation.
		ScreenService.OrientationLock = AppSettings.OrientationLock;
	}

	public Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI? caller = null)
	{
		JSResult? result = null;

		invocationList.TryDequeue(out String? nextCall);

		switch (nextCall)
		{
			case "isSleepAllowed":
				result				= IsSleepAllowed.ToJSResult();
				break;

			case "isFullScreen":
				result				= IsFullScreen.ToJSResult();
				break;

			case "enterFullScreen":
				// A caller that is not the top page only has its own IsFullScreen flag set;
				// ScreenService is not called.
				if(NavHelper.IsTopPage(caller))
				{
					EnterFullScreen();
				}
				else if(NavHelper.GetTilePageForAPI(caller) is TilePage enterCallZOrderPage)
				{
					enterCallZOrderPage.IsFullScreen = true;
				}
				break;

			case "exitFullScreen":
				if (NavHelper.IsTopPage(caller))
				{
					ExitFullScreen();
				}
				else if(NavHelper.GetTilePageForAPI(caller) is TilePage exitCallZOrderPage)
				{
					exitCallZOrderPage.IsFullScreen = false;
				}
				break;

			case "preventSleep":
				PreventSleep();
				break;

			case "allowSleep":
				AllowSleep();
				break;

			case "setOrientation":
				// The orientation value is lowercased first, so "Landscape" and "LANDSCAPE" both
				// match.
				switch (args["orientation"]!.ToLower())
				{
					case "landscape":
						OrientationLock		= OrientationLock.Landscape;
						break;

					case "portrait":
						OrientationLock		= OrientationLock.Portrait;
						break;

					case "all":
						OrientationLock		= OrientationLock.All;
						break;

					default:
						throw new JSException(ErrorType.InvalidScreenOrientation);
				}
				break;
			
			case "getOrientation":
				// The enum name is lowercased, so a Landscape lock returns "landscape", the same
				// string setOrientation accepts.
				result				= OrientationLock.ToString().ToLower().ToJSResult();
				break;

			case "resetOrientation":
				ResetOrientation();
				break;

			default:
				throw new MissingMemberException($"ScreenAPI does not contain member: {nextCall}");
		}

		return Task.FromResult(result)!;
	}
}
