/*
 * Groups the device-facing APIs and forwards each call to one of them. HandleRequest dequeues the
 * next segment, such as "camera", and passes the same queue, arguments and caller to that sub-API.
 * The sub-API then dequeues the following segment itself, so a path like camera, then takePicture,
 * is consumed one segment per level. Each sub-API is created once in the constructor and reused
 * for every request.
 */
namespace GalreBex.WebJSAPI;

using System.Collections.Specialized;

public class DeviceAPI : IJSInvokeable
{
	public readonly AudioAPI Audio;
	public readonly CameraAPI Camera; 
	public readonly ScreenAPI Screen;
	public readonly LocationAPI Location;
	public readonly NotificationAPI Notifications;
	public readonly CalendarAPI Calendar;

	public DeviceAPI()
	{
		Audio			= new AudioAPI();
		Camera			= new CameraAPI();
		Screen			= new ScreenAPI();
		Location		= new LocationAPI();
		Notifications	= new NotificationAPI();
		Calendar		= new CalendarAPI();
	}

	public async Task<JSResult> HandleRequest(Queue<String> invocationList, NameValueCollection args, MimetraAPI? caller = null)
	{
		JSResult? result = null;

		invocationList.TryDequeue(out String? nextCall);
		switch(nextCall)
		{
			case "audio":
				result = await Audio.HandleRequest(invocationList, args, caller);
				break;
			case "camera":
				result = await Camera.HandleRequest(invocationList, args, caller);
				break;
			case "screen":
				result = await Screen.HandleRequest(invocationList, args, caller);
				break;
			case "location":
				result = await Location.HandleRequest(invocationList, args, caller);
				break;
			case "notifications":
				result = await Notifications.HandleRequest(invocationList, args, caller);
				break;
			case "calendar":
				result = await Calendar.HandleRequest(invocationList, args, caller);
				break;

			default:
				throw new MissingMemberException($"AuthenticationAPI does not contain member: {nextCall}");
		}

		return result!;
	}
}
