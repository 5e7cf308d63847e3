/*
 * Exercises bridge instructions that need device services: store purchase and restore, calendar,
 * scheduled notifications, full screen, audio playback, barcode scanning, HTTP get, file download
 * and cookies. Most tests talk through Page, which wraps a MimetraAPI, numbers each request from
 * the shared counter and splits its reply into a JSON result and an error flag with Reply. Some
 * tests set up or inspect device-side state directly, such as the store's purchase list, the
 * content resolver's tables, the alarm and notification managers and the cookie manager. Shared
 * state a test changes, such as the permission prompt, purchases or the camera directory, is put
 * back in finally.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using GalreBex;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Newtonsoft.Json.Linq;
using Plugin.InAppBilling;
using SkiaSharp;
using Stubs.Device;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The store, calendar, notifications, screen, audio and network as a page reaches them, with the head's services registered.
    /// </summary>
    public class DeviceServiceTests
    {
        /// <summary>
        /// Shared by every Page and by the full-screen test, so request IDs never repeat.
        /// Interlocked makes each increment atomic.
        /// </summary>
        static int requests;

        /// <summary>A page's end of the bridge: sends instructions and reads the replies the app runs in it.</summary>
        sealed class Page : IDisposable
        {
            public readonly ConcurrentQueue<string> Scripts = new();
            public readonly MimetraAPI Api;

            public Page()
            {
                // Scripts is never cleared, so replies are told apart only by their unique request
                // IDs.
                Api = new MimetraAPI(Scripts.Enqueue);
            }

            public async Task<(string Result, bool IsError)> Send(string instruction)
            {
                var id = "r" + Interlocked.Increment(ref requests);
                await Api.HandleRequest(instruction, id);
                return Reply(Scripts, id);
            }

            public void Dispose() => Api.Dispose();
        }

        /// <summary>
        /// Splits a reply script into its result and flag. For Mimetra.resolveRequest("r4",
        /// "E0016", true); the prefix is cut, and [..^2] drops the closing ");". The rest ends in
        /// ", true", so six characters are cut, leaving the JSON text "E0016" with its quotes. A
        /// false reply has seven characters cut. Results stay JSON, so strings keep their quotes
        /// and null reads as "null".
        /// </summary>
        static (string Result, bool IsError) Reply(IEnumerable<string> scripts, string id)
        {
            var prefix = $"Mimetra.resolveRequest(\"{id}\", ";
            var body = scripts.Single(s => s.StartsWith(prefix))[prefix.Length..^2];
            return body.EndsWith(", true") ? (body[..^6], true) : (body[..^7], false);
        }

        /// <summary>
        /// Polls every 50 ms and throws TimeoutException once the counted delays pass the limit in
        /// seconds, which is 10 by default.
        /// </summary>
        static async Task Until(Func<bool> condition, int seconds = 10)
        {
            for (var waited = 0; !condition(); waited += 50)
            {
                if (waited > seconds * 1000) throw new TimeoutException();
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Round-trip ISO 8601 text, offset included, escaped for use in a query string.
        /// </summary>
        static string At(DateTimeOffset time) => Uri.EscapeDataString(time.ToString("o"));

        /// <summary>
        /// The billing implementation behind CrossInAppBilling, cast so tests can fill and clear
        /// its Purchases list.
        /// </summary>
        static InAppBillingImplementation Store => (InAppBillingImplementation)CrossInAppBilling.Current;

        [Fact]
        public async Task APurchaseEndsUnpaidAndARestoreWithNothingBoughtGrantsNothing()
        {
            await TestApp.StartApp();
            using var page = new Page();

            // With nothing in the store, a purchase answers E0016 as an error, and neither it nor
            // an empty restore grants the SKU.
            Assert.Equal(("\"E0016\"", true), await page.Send("account.appStore.purchase?sku=sample.extra"));
            Assert.Equal(("false", false), await page.Send("account.entitlement.check?sku=sample.extra"));
            Assert.Equal(("null", false), await page.Send("account.appStore.restore"));
            Assert.Equal(("false", false), await page.Send("account.entitlement.check?sku=sample.extra"));
        }

        [Fact]
        public async Task AStorePurchaseWhoseReceiptFailsVerificationIsNeitherGrantedNorKeptByRestore()
        {
            await TestApp.StartApp();
            using var page = new Page();
            var receipt = "{\"productId\":\"sample.extra\",\"orderId\":\"o-1\",\"purchaseState\":0}";
            // A purchased item whose signature does not match its receipt. finally removes it,
            // along with any grant, so later tests start with none.
            Store.Purchases.Add(new InAppBillingPurchase { Id = "o-1", ProductId = "sample.extra", TransactionIdentifier = "t-1", State = PurchaseState.Purchased, OriginalJson = receipt, Signature = "forged" });
            try
            {
                Assert.Equal(("\"E0016\"", true), await page.Send("account.appStore.purchase?sku=sample.extra"));
                Assert.Equal(("false", false), await page.Send("account.entitlement.check?sku=sample.extra"));

                // An earlier grant for this store purchase: a restore verifies the purchase again and takes the grant back.
                Authentication.CurrentAccount.Entitlements.GrantEntitlement("sample.extra", EntitlementSource.GoogleInAppPurchase, "o-1", receipt);
                Assert.Equal(("null", false), await page.Send("account.appStore.restore"));
                Assert.Equal(("false", false), await page.Send("account.entitlement.check?sku=sample.extra"));
            }
            finally
            {
                Store.Purchases.Clear();
                Authentication.CurrentAccount.Entitlements.RevokeEntitlement("sample.extra");
            }
        }

        [Fact]
        public async Task ACalendarEventIsAddedReadAndDeleted()
        {
            await TestApp.StartApp();
            using var page = new Page();
            // The user allows calendar access when the phone asks.
            var ask = PermissionService.Ask;
            PermissionService.Ask = (_, _) => Task.FromResult(PermissionStatus.Granted);
            try
            {
                var start = new DateTimeOffset(2030, 5, 1, 9, 0, 0, TimeSpan.Zero);
                // alarm is in milliseconds: 600000 ms is ten minutes, which is read back below as
                // 00:10:00.
                var added = await page.Send($"device.calendar.addEvent?subject=Dentist&note=Bring%20the%20card&start={At(start)}&end={At(start.AddHours(1))}&alarm=600000");
                Assert.False(added.IsError, added.Result);
                // The reply is the event ID as JSON. ToString gives it without quotes, for use in
                // the following queries.
                var id = JToken.Parse(added.Result).ToString();
                var evt = JObject.Parse((await page.Send($"device.calendar.getEvent?id={id}")).Result);
                Assert.Equal("Dentist", (string)evt["Subject"]);
                // Start must come back as the same instant that was sent.
                Assert.Equal(start, (DateTimeOffset)evt["Start"]);
                Assert.Equal("00:10:00", (string)evt["Alarms"][0]);
                // The event keeps the provider's default access level, not a private one.
                Assert.Equal(0, Convert.ToInt32(ContentResolver.Tables["events"].Single(r => Convert.ToString(r["_id"]) == id).GetValueOrDefault("accessLevel", 0)));

                Assert.Equal(("null", false), await page.Send($"device.calendar.deleteEvent?id={id}"));
                // After the delete, looking the same ID up answers E0024 as an error.
                Assert.Equal(("\"E0024\"", true), await page.Send($"device.calendar.getEvent?id={id}"));
            }
            finally
            {
                PermissionService.Ask = ask;
            }
        }

        [Fact]
        public async Task AScheduledNotificationIsPostedWhenItsTimeComesAndACancelledOneIsNot()
        {
            await TestApp.StartApp();
            using var page = new Page();
            // Both notifications fall due at the same moment, two seconds from now.
            var time = At(DateTimeOffset.Now.AddSeconds(2));

            var kept = (await page.Send($"device.notifications.sendScheduled?title=Break&body=Stand%20up&time={time}")).Result;
            var cancelled = (await page.Send($"device.notifications.sendScheduled?title=Dropped&body=Never&time={time}")).Result;
            // Scheduling registers a pending alarm whose request code is the returned notification
            // ID. Cancelling must remove it before it fires.
            Assert.Contains(AlarmManager.Pending, a => a.Operation.RequestCode == int.Parse(cancelled));
            Assert.Equal(("null", false), await page.Send($"device.notifications.cancel?id={cancelled}"));
            Assert.DoesNotContain(AlarmManager.Pending, a => a.Operation.RequestCode == int.Parse(cancelled));

            // Waits up to ten seconds for the kept notification, posted under its returned ID.
            await Until(() => Posted().Any(n => n.Id == int.Parse(kept)));
            Assert.Equal("Stand up", Posted().Single(n => n.Id == int.Parse(kept)).Text);
            // Half a second more, so a cancelled alarm due at the same moment would have had time
            // to post had it survived.
            await Task.Delay(500);
            Assert.DoesNotContain(Posted(), n => n.Title == "Dropped");
            // Cancels the kept notification as well, so nothing from this test stays scheduled.
            await page.Send($"device.notifications.cancel?id={kept}");

            static Notification[] Posted()
            {
                // Copies the list under its lock, so enumerating it cannot clash with a
                // notification posted at the same time.
                lock (NotificationManager.Notifications) return NotificationManager.Notifications.ToArray();
            }
        }

        [Fact]
        public async Task TheTopPageEntersAndLeavesFullScreen()
        {
            await TestApp.StartApp();
            // The home tile page is the current page of the navigation page in the root page's
            // detail.
            var home = (TilePage)((NavigationPage)((RootPage)Launch.Window.Page).Detail).CurrentPage;
            var view = await UiThread.Instance.Run(() =>
            {
                // Connecting creates the platform web view and its bridge, so the screen
                // instructions act on the page actually shown rather than on a detached API.
                Launch.Connect(home.WebView);
                return Task.FromResult((Android.Webkit.WebView)home.WebView.Handler.PlatformView);
            });

            // Works like Page.Send, but goes through the platform view's jsBridge interface and
            // reads the reply from the scripts that view evaluated.
            async Task<(string, bool)> Send(string instruction)
            {
                var id = "s" + Interlocked.Increment(ref requests);
                view.CallInterface("jsBridge", "invokeRequest", id, instruction);
                // Scripts is read under its own lock, because evaluation may add to it from
                // another thread.
                await Until(() => { lock (view.Scripts) return view.Scripts.Any(s => s.StartsWith($"Mimetra.resolveRequest(\"{id}\"")); });
                lock (view.Scripts) return Reply(view.Scripts.ToArray(), id);
            }

            await Send("device.screen.enterFullScreen");
            Assert.Equal(("true", false), await Send("device.screen.isFullScreen"));
            await Send("device.screen.exitFullScreen");
            Assert.Equal(("false", false), await Send("device.screen.isFullScreen"));
        }

        [Fact]
        public async Task ALoadedResourcePlaysAndReportsItsPosition()
        {
            await TestApp.StartApp();
            using var page = new Page();

            // The audio is loaded from a resource addressed by UUID rather than from a file path.
            var loaded = await page.Send("device.audio.load?resourceUUID=r-501-guide");
            Assert.False(loaded.IsError, loaded.Result);
            Assert.Contains("\"FileName\":\"guide.pdf\"", loaded.Result);
            var id = Regex.Match(loaded.Result, @"Id: (-?\d+)").Groups[1].Value;
            Assert.Equal(("null", false), await page.Send($"{id}.Play"));

            // Play answers at once. Progress shows up in later triggerObjectSync scripts for this
            // ID, where a first digit of 1–9 after "Position": means playback has moved past zero.
            await Until(() => page.Scripts.Any(s => Regex.IsMatch(s, $@"^Mimetra\.triggerObjectSync\(\{{Id: {id}, .*""Position"":[1-9]")));
        }

        [Fact]
        public async Task AScanAnswersTheCodeTheCameraSees()
        {
            await TestApp.StartApp();
            using var page = new Page();
            var camera = Directory.CreateTempSubdirectory("camera").FullName;
            // Renders a 240 × 240 QR code of the text as BGRA pixels. These are copied into a Skia
            // bitmap of the same format and saved as a PNG in the camera folder.
            var code = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new() { Width = 240, Height = 240 } }.Write("Hello from the camera");
            using (var picture = new SKBitmap(new SKImageInfo(code.Width, code.Height, SKColorType.Bgra8888)))
            {
                Marshal.Copy(code.Pixels, 0, picture.GetPixels(), code.Pixels.Length);
                File.WriteAllBytes(Path.Combine(camera, "code.png"), picture.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            // DEVICE_CAMERA_DIR points the device's camera at that folder, and finally clears it
            // again.
            Environment.SetEnvironmentVariable("DEVICE_CAMERA_DIR", camera);
            try
            {
                // Argument 0 picks the QR code format, and 30 seconds bound the whole scan.
                Assert.Equal(("\"Hello from the camera\"", false), await page.Send("utility.scanBarcode?0=QrCode").WaitAsync(TimeSpan.FromSeconds(30)));
                // The scanner page must close by itself once it has a result.
                await Until(() => NavHelper.CurrentDisplayedPage() is not LordeBex.Shared.Utilities.BarcodeScanning.ZXingScannerPage);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICE_CAMERA_DIR", null);
            }
        }

        [Fact]
        public async Task APageIsFetchedFromTheServer()
        {
            await TestApp.StartApp();
            using var page = new Page();

            // comms.get answers the fetched body as its result.
            var got = await page.Send("comms.get?url=" + Uri.EscapeDataString("https://client.mimetra.example/pages/browser.html"));
            Assert.False(got.IsError, got.Result);
            Assert.Contains("A page served by the stub server", got.Result);
        }

        [Fact]
        public async Task TheSameFileDownloadedTwiceAnswersItsPathBothTimes()
        {
            await TestApp.StartApp();
            using var page = new Page();
            var url = Uri.EscapeDataString(Environment.GetEnvironmentVariable("STUB_SERVER_URL") + "/pages/browser.html");

            // The same file name is downloaded first with overwrite and then without. Both must
            // answer the path, which is taken from inside its JSON quotes by Trim.
            foreach (var overwrite in new[] { "true", "false" })
            {
                var got = await page.Send($"comms.downloadFile?url={url}&fileName=twice.html&overwrite={overwrite}");
                Assert.False(got.IsError, got.Result);
                Assert.Contains("A page served by the stub server", File.ReadAllText(got.Result.Trim('"')));
            }
        }

        [Fact]
        public async Task PersistingCookiesWithNoAddressHandsEveryCookieToTheWebViews()
        {
            await TestApp.StartApp();
            var store = DependencyService.Get<GalreBex.Utilities.Communication.ICookieStore>();
            // Adds a cookie for the domain to the app's own cookie container.
            store.GetCookieContainer().Add(new System.Net.Cookie("reader", "r-7", "/", "client.mimetra.example"));

            // Called with no address, so every cookie in the container must be handed on.
            await store.PersistCookies();

            // Read back from Android's CookieManager for a page on that domain.
            Assert.Contains("reader=r-7", Android.Webkit.CookieManager.Instance.GetCookie("https://client.mimetra.example/pages/browser.html"));
        }
    }
}
