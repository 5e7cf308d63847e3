/*
 * Shares a PDF on Android through the system chooser. Show loads the document, using an
 * HttpRequest with cookies for URLs starting with "http" and a WebClient download into memory for
 * anything else. It passes the resulting stream to SharePdf. SharePdf writes the stream to one
 * temp file under the app's external "shared" folder, exposes it through a FileProvider URI, and
 * starts a send chooser that is granted read access.
 */
using Android.App;
using Android.Content;
using AndroidX.Core.Content;
using Java.IO;
using System;
using System.IO;
using System.Threading.Tasks;
using GalreBex;

namespace PriviNix.ServiceImplementations.SharePdfService
{
    public class AndroidShare : IShare
    {
        private Context context;

        public AndroidShare()
        {
            context = global::Android.App.Application.Context;
        }

        /// <summary>
        /// Every call overwrites the same temp.pdf. A second share made before the receiving app
        /// reads the first one replaces its contents. The authority is the package name plus
        /// ".fileprovider", which must match the provider the app declares.
        /// </summary>
        public async Task SharePdf(string title, string message, Stream stream)
        {
            var sharedDirectory = context.GetExternalFilesDir("shared");
            var tempFile = new Java.IO.File(sharedDirectory, "temp.pdf");
            // The stream is read from its current position to the end, and the file is closed
            // before the URI is handed out.
            using (var fileStream = new FileStream(tempFile.Path, FileMode.Create, FileAccess.Write))
            {
                await stream.CopyToAsync(fileStream);
            }
            global::Android.Net.Uri fileUri = FileProvider.GetUriForFile(context,
                context.PackageName + ".fileprovider",
                tempFile);

            var intent = new Intent(Intent.ActionSend);
            intent.SetType("application/pdf");
            intent.PutExtra(Intent.ExtraStream, fileUri);
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            intent.AddFlags(ActivityFlags.NewTask);
            var chooserIntent = Intent.CreateChooser(intent, title ?? string.Empty);
            // SetFlags replaces all flags, so after these two calls the chooser carries only
            // NewTask. NewTask is required when starting an activity from the application context.
            chooserIntent.SetFlags(ActivityFlags.ClearTop);
            chooserIntent.SetFlags(ActivityFlags.NewTask);

            try
            {
                context.StartActivity(chooserIntent);
            }
            catch (System.Exception exc)
            {
                // Launch failures are rethrown wrapped in a new exception, which Show catches and
                // logs.
                throw new System.Exception("Error sharing PDF file", exc);
            }
        }

        /// <summary>
        /// Being async void, the caller can neither await it nor see its errors. Every failure,
        /// including a null url, is logged together with the url instead.
        /// </summary>
        public async void Show(string title, string message, string url)
        {
            try
            {
                Stream document;
                // Only the prefix is checked, so https URLs also go through HttpRequest.
                if (url.StartsWith("http"))
                {
                    document = await new HttpRequest()
                    {
                        UseCookies = true,
                        UriString = url,
                        PostData = "",
                        RequestType = HttpRequestType.GET
                    }.GetStreamAsync();
                }
                else
                {
                    byte[] bytes = null;
                    using (var webClient = new System.Net.WebClient())
                    {
                        bytes = webClient.DownloadData(url);
                    }
                    document = new MemoryStream(bytes);
                }

                await SharePdf(title, message, document);
            }
            catch (System.Exception e)
            {
                Logger.Error(e, $"Could not share {url}");
            }
        }
    }
}
