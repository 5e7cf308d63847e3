/*
 * Builds the MAUI app, first setting up Serilog to email error-level events. It then registers the
 * toolkit, barcode reader, compatibility layer, app services, handlers and fonts on the builder.
 * On Android it passes activity results back to MSAL, and it routes framework logging through
 * Serilog. SetupLogging runs first so that Serilog.Log.Logger is set before the builder's logging
 * is tied to Serilog.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using GalreBex;
using ZXing.Net.Maui.Controls;
using CommunityToolkit.Maui;
using Serilog;
using PriviNix;
using System.Text;
using Serilog.Sinks.Email;
using MailKit.Security;
using Newtonsoft.Json;
using System;
using Serilog.Events;
using Microsoft.Maui.LifecycleEvents;
using static Microsoft.Maui.LifecycleEvents.AndroidLifecycle;
using Android.Content;
using Android.App;

namespace LordeBex;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{

        var builder = MauiApp.CreateBuilder();
        SetupLogging();

        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseBarcodeReader()
			.UseMauiCompatibility()
            .RegisterAppServices()
            .RegisterHandlers()
			.ConfigureLifecycleEvents(events =>
			{
				events.AddAndroid(platform =>
				{
					platform.OnActivityResult((Activity activity, int rc, Result result, Intent data) =>
					{
						// Hands the request code, result and intent back to MSAL so an interactive
						// sign-in started in another activity can complete and return its token.
						AuthenticationContinuationHelper.SetAuthenticationContinuationEventArgs(rc, result, data);
					});
				});
			})
			.ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("OpenSans-Bold.ttf", "OpenSansBold");
            });

        builder.Logging.AddSerilog();
        // Registers code-page encodings, which .NET Core lacks by default, so that
        // Encoding.GetEncoding can resolve legacy code pages elsewhere in the app.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        return builder.Build();
	}

    private static void SetupLogging()
    {
		// SMTP settings send over port 587, upgrading the connection with STARTTLS.
		EmailConnectionInfo info = new EmailConnectionInfo
		{
			EmailSubject = "Mimetra App Error",
			FromEmail = "noreply@mailer.example",
			MailServer = "email-smtp.us-west-2.amazonaws.com",
			NetworkCredentials = new System.Net.NetworkCredential("YOUR_SMTP_USERNAME", "YOUR_SMTP_PASSWORD"),
			Port = 587,
			ToEmail = "alerts@devteam.example",
			EnableSsl = true,
			SecureSocketOption = SecureSocketOptions.StartTls
		};

        try
        {

			// Only Error and higher are emailed, batched at most five events per message and
			// flushed every Logger.Period.
			Serilog.Log.Logger = new LoggerConfiguration()
				.WriteTo.Email(info, outputTemplate: " <-------------------- {Level} - {Timestamp:yyyy-MM-dd HH:mm:ss} -------------------->\n\n" +
				"{Message}" +
				"\n\n<-------------------- End Error Report -------------------->\n\n\n", restrictedToMinimumLevel: LogEventLevel.Error, batchPostingLimit: 5, period: Logger.Period)
				.CreateLogger();

		} catch (Exception) { }
    }
}
