/*
 * Exposes the camera and photo library to web scripts through Plugin.Media's CrossMedia.Current.
 * HandleRequest parses the shared compression, pixel size and return-type arguments up front, then
 * dispatches to TakePicture, SavePicture or SelectPicture. Each of these runs on the main thread,
 * awaits the permissions it needs and checks device support. Each also sets
 * App.SuppressSleepResume while the camera or picker is open and clears it in a finally block.
 * ConvertFileToString then turns the resulting MediaFile into either its file path or a base64
 * string of its bytes.
 */
namespace GalreBex.WebJSAPI;

using System.Collections.Specialized;
using Microsoft.Maui.ApplicationModel;
using Plugin.Media;
using Plugin.Media.Abstractions;
public class CameraAPI : IJSInvokeable
{
	public async Task<JSResult> HandleRequest(Queue<String> invocationList, NameValueCollection args, MimetraAPI? caller = null)
	{
		JSResult? result			= null;

		invocationList.TryDequeue(out String? nextCall);
		// These arguments are parsed for every call. A missing or non-numeric compression or
		// pixelSize therefore throws from int.Parse before any case runs, even for selectPicture.
		int compression				= int.Parse(args["compression"]!);
		int pixelSize				= int.Parse(args["pixelSize"]!);
		String returnType			= args["returnType"]!;
		CameraDevice defaultCamera	= CameraDevice.Front;
		switch(nextCall)
		{
			case "takePicture":
				// Only a direction of exactly "front" picks the front camera. Any other value,
				// including a missing one, picks the rear camera.
				defaultCamera			= args["direction"] == "front" ? CameraDevice.Front : CameraDevice.Rear;
				result					= (await TakePicture(compression, pixelSize, defaultCamera, returnType)).ToJSResult();
				break;

			case "savePicture":
				String album			= args["album"]!;
				defaultCamera			= args["direction"] == "front" ? CameraDevice.Front : CameraDevice.Rear;
				result					= (await SavePicture(album, compression, pixelSize, defaultCamera, returnType)).ToJSResult();
				break;

			case "selectPicture":
				result = (await SelectPicture(compression, pixelSize, returnType)).ToJSResult();
				break;

			default:
				throw new MissingMemberException($"CameraAPI does not contain member: {nextCall}");
		}

		return result!;
	}

	private string ConvertFileToString(MediaFile? file, String format, bool shouldRotate)
	{
		//Web call may have cancelled, exit gracefully if no picture is found.
		if(file == null)
			throw new System.ArgumentException($"CameraAPI -> ConvertFileToString(): No picture selected/taken.");

		// Only "uri" and "base64" are recognised, and both comparisons are case-sensitive.
		if(format == "uri")
		{
			return file.Path;
		}
		else if(format == "base64")
		{
		  // When shouldRotate is true, the base64 output is read from the plugin's rotated stream
		  // rather than the raw file stream. The "uri" path returns the stored file path in either
		  // case.
		  using(var stream = shouldRotate
		  ? file.GetStreamWithImageRotatedForExternalStorage()
		  : file.GetStream())
		  {
		    // The buffer is sized to the whole stream length before being read and encoded. Base64
		    // text is about a third larger than the bytes it encodes.
		    var bytes = new byte[stream.Length];
		    stream.Read(bytes, 0, bytes.Length);
		    return Convert.ToBase64String(bytes);
		  }
		}
		else
		{
			throw new System.ArgumentException($"CameraAPI -> ConvertFileToString(): Invalid return type request, must be uri or base64.");
		}
	}

	public Task<String> TakePicture(int compression, int maxHeightWidth, CameraDevice defaultCamera, String returnType)
	{
	  // Device.GetResultFromMainThread runs the lambda on the main thread. The task it returns
	  // carries either the lambda's string or its exception.
	  return Device.GetResultFromMainThread(async () =>
	  {
	    await PermissionService.Require<Permissions.Camera>();

	    if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
			throw new JSException(ErrorType.CameraUnavailable);

	    try
	    {
	    	// The flag is set before the camera opens and cleared in finally. This resets it even
	    	// when capture throws or the user cancels.
	    	App.SuppressSleepResume = true;
		    // A maxHeightWidth of 0 keeps the photo at full size. Any other value, such as 1024,
		    // caps both width and height at 1024 pixels.
		    var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
		    {
		      RotateImage		= true,
			  AllowCropping		= false,
			  CompressionQuality = compression,
			  PhotoSize			= maxHeightWidth == 0 ? PhotoSize.Full : PhotoSize.MaxWidthHeight,
			  MaxWidthHeight		= maxHeightWidth,
			  DefaultCamera		= defaultCamera,
		    });
		    return ConvertFileToString(file, returnType, true);
	    }
	    finally
	    {
	    	App.SuppressSleepResume = false;
	    }
	  });
    }

	public Task<String> SavePicture(String album, int compression, int maxHeightWidth, CameraDevice defaultCamera, String returnType)
	{
        return Device.GetResultFromMainThread(async () =>
        {
	    	// Storage read and write permissions are awaited in addition to the camera because
	    	// SaveToAlbum stores the photo under the given album directory.
	    	await PermissionService.Require<Permissions.Camera>();
			await PermissionService.Require<Permissions.StorageRead>();
			await PermissionService.Require<Permissions.StorageWrite>();

			// Unlike TakePicture, an unavailable camera here raises a plain Exception rather than
			// a JSException.
			if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported) 
			  throw new Exception($"CameraAPI -> SavePicture(): No camera available on device, this may be due to missing permissions.");

			try
			{
				App.SuppressSleepResume = true;
				var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
				{
					RotateImage		= true,
					Directory			= album,
					SaveToAlbum		= true,
					AllowCropping		= false,
					CompressionQuality = compression,
					CustomPhotoSize	= 50,
					PhotoSize			= maxHeightWidth == 0 ? PhotoSize.Full : PhotoSize.MaxWidthHeight,
					MaxWidthHeight		= maxHeightWidth,
					DefaultCamera		= defaultCamera,
				});
				return ConvertFileToString(file, returnType, true);
			}
			finally
			{
				App.SuppressSleepResume = false;
			}
			}); 
		}
		
	public Task<String> SelectPicture(int compression, int maxHeightWidth, String returnType)
	{
	  return Device.GetResultFromMainThread(async () =>
	  {
		// Picking from the library awaits the camera and storage-read permissions, but not storage
		// write.
		await PermissionService.Require<Permissions.Camera>();
		await PermissionService.Require<Permissions.StorageRead>();
		
		if (!CrossMedia.Current.IsPickPhotoSupported) 
		  throw new Exception($"CameraAPI -> SelectPicture(): Photo library unavailable, this may be due to missing permissions.");
		
	    try
	    {
	    	App.SuppressSleepResume = true;
			var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions()
		    {
		      	PhotoSize	= maxHeightWidth == 0 ? PhotoSize.Full : PhotoSize.MaxWidthHeight,
		      	MaxWidthHeight = maxHeightWidth,
		      	CompressionQuality = compression
		    });
		    // Picked photos are read as stored, without the rotated stream.
		    return ConvertFileToString(file, returnType, false);
	    }
	    finally
	    {
	    	App.SuppressSleepResume = false;
	    }
	  });
	}
}
