/*
 * Drives the JavaScript bridge end to end. Each test starts the app, sends an instruction string
 * as a page would, and checks the exact resolveRequest script that MimetraAPI hands back, or the
 * effect it leaves on navigation, logging, analytics, files, colours or notifications. Every
 * emitted script lands in the shared scripts queue. Ask clears that queue, sends under the fixed
 * request ID "r1" and picks out the one reply for that ID, so calls within a test must stay
 * sequential. Tests that swap process-wide state (the Serilog logger, the current culture, the
 * database) put it back in finally blocks.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using GalreBex;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Stubs.Device;
using Stubs.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The JavaScript bridge: instructions as the page sends them through MimetraAPI.HandleRequest, answered with
    /// Mimetra.resolveRequest(requestID, result, isError).
    /// </summary>
    public class BridgeTests
    {
        /// <summary>
        /// Receives every script the API asks the page to evaluate, replies and object-sync scripts
        /// alike. It is a concurrent queue so that scripts emitted from other threads can be added
        /// safely.
        /// </summary>
        readonly ConcurrentQueue<string> scripts = new ConcurrentQueue<string>();
        readonly MimetraAPI api;

        public BridgeTests()
        {
            // The API's script sink is the queue's Enqueue, so the test reads exactly what a page
            // would have been told to run.
            api = new MimetraAPI(scripts.Enqueue);
        }

        async Task<string> Ask(string instruction)
        {
            // Cleared first so Single below sees only this instruction's reply. A leftover "r1"
            // reply from an earlier Ask would otherwise make Single throw.
            scripts.Clear();
            await api.HandleRequest(instruction, "r1");
            // HandleRequest has been awaited, so the reply must already be queued. Single fails
            // the test if the instruction answered twice or not at all. The prefix filter skips
            // other scripts such as triggerObjectSync.
            return scripts.Single(s => s.StartsWith("Mimetra.resolveRequest(\"r1\""));
        }

        /// <summary>
        /// Polls every 50 ms and throws TimeoutException once more than 20000 ms have been counted.
        /// Only the nominal delays are counted, so time spent inside done() makes the real wait
        /// longer.
        /// </summary>
        static async Task Until(Func<bool> done)
        {
            for (var waited = 0; !done(); waited += 50)
            {
                if (waited > 20000) throw new TimeoutException();
                await Task.Delay(50);
            }
        }

        [Fact]
        public async Task NavToOpensTheTilesPageByIdAndByTheUuidShortcut()
        {
            await TestApp.StartApp();

            // Both the full navigation.navTo with a tileID and the short navto with a uuid must
            // resolve with null and no error, and then show tile 103; uuid t-103 is expected to
            // name that same tile.
            foreach (var instruction in new[] { "navigation.navTo?tileID=103", "navto?uuid=t-103" })
            {
                Assert.Equal("Mimetra.resolveRequest(\"r1\", null, false);", await Ask(instruction));
                await Until(() => NavHelper.CurrentDisplayedPage() is TilePage { DisplayedTile.tileID: 103 });
                // Going back to home tile 100 before the next form makes the second pass start
                // from the same page as the first.
                NavHelper.GoBack(false);
                await Until(() => NavHelper.CurrentDisplayedPage() is TilePage { DisplayedTile.tileID: 100 });
            }
        }

        [Fact]
        public async Task ErrorsReachThePageAsCodesThatGetErrorMessageDescribes()
        {
            await TestApp.StartApp();

            // getErrorMessage turns a code into its text, answered as a normal result with isError
            // false.
            Assert.Equal("Mimetra.resolveRequest(\"r1\", \"The purchase failed.\", false);", await Ask("getErrorMessage?code=E0016"));
            // A failing instruction answers only a code with isError true; here navTo has no
            // tileID.
            Assert.Equal("Mimetra.resolveRequest(\"r1\", \"E0003\", true);", await Ask("navigation.navTo"));
            Assert.Equal("Mimetra.resolveRequest(\"r1\", \"Required arguments are missing.\", false);", await Ask("getErrorMessage?code=E0003"));
        }

        [Fact]
        public async Task MalformedOrUnknownInstructionsAnswerAnError()
        {
            await TestApp.StartApp();

            // An instruction with a scheme prefix and an unescaped space and colon in its query is
            // refused as a whole URL. The regex pins only the start of the message, because the
            // rest repeats the input.
            Assert.Matches(@"^Mimetra\.resolveRequest\(""r1"", ""Error with url: .*"", true\);$", await Ask("mimetra-rch-khi:log.error?msg=at 10:30"));
            // A non-numeric first segment is looked up as a member name, while a numeric one is
            // read as an object ID. That is why the two replies name different kinds of lookup
            // failure.
            Assert.Equal("Mimetra.resolveRequest(\"r1\", \"MimetraAPI does not contain member: nowhere\", true);", await Ask("nowhere.go"));
            Assert.Equal("Mimetra.resolveRequest(\"r1\", \"MimetraAPI does not contain object: 123\", true);", await Ask("123.Play"));
        }

        /// <summary>
        /// Collects every Serilog event it receives, so a test can assert on an event's level and
        /// message template text.
        /// </summary>
        sealed class Sink : ILogEventSink
        {
            public readonly ConcurrentQueue<LogEvent> Events = new ConcurrentQueue<LogEvent>();
            public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);
        }

        [Fact]
        public async Task LogErrorReachesTheLoggerWithItsMessageDecodedOnce()
        {
            await TestApp.StartApp();
            var sink = new Sink();
            var previous = Log.Logger;
            // The test logger writes to the sink and also forwards to the previous logger, so
            // normal output continues. Log.Logger is process-wide, which is why finally restores
            // the original.
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(sink).WriteTo.Logger(previous).CreateLogger();
            try
            {
                // The message holds characters that URL decoding treats specially (?, =, %, & and
                // +). Sent escaped once, it must come out exactly as written. Decoding twice would
                // alter the % sequence or the +, and not decoding would leave escapes in it.
                var message = "Quiz failed at 10:30? score=50% & 1+1";
                Assert.Equal("Mimetra.resolveRequest(\"r1\", null, false);", await Ask("log.error?msg=" + Uri.EscapeDataString(message)));
                // The comparison is against the template text, so the bridge must log the decoded
                // message itself as the template.
                Assert.Contains(sink.Events, e => e.Level == LogEventLevel.Error && e.MessageTemplate.Text == message);
            }
            finally
            {
                Log.Logger = previous;
            }
        }

        [Fact]
        public async Task TrackEventReachesTheAnalyticsQueueWithOrWithoutAPacket()
        {
            await TestApp.StartApp();

            var packet = Uri.EscapeDataString("{\"score\":3}");
            // packetObject is URL-escaped JSON. The next call sends no packet at all and must
            // succeed as well.
            Assert.Equal("Mimetra.resolveRequest(\"r1\", null, false);", await Ask("analytics.trackEvent?eventName=quizDone&packetObject=" + packet));
            Assert.Equal("Mimetra.resolveRequest(\"r1\", null, false);", await Ask("analytics.trackEvent?eventName=quizOpened"));
            // Custom events wait in the queue; Closed (as the app sends on sleep) sends it to the server.
            await AnalyticsService.TrackEvent(EventCategory.Closed);

            // Only Custom events are kept. The packet is stored as a string inside the event JSON,
            // which is why the score object shows up with escaped quotes.
            var events = TestApp.Server().Events().Where(e => e.EventType == "Custom").Select(e => e.Json).ToList();
            Assert.Contains(events, json => json.Contains("\"eventName\":\"quizDone\"") && json.Contains("{\\\"score\\\":3}"));
            Assert.Contains(events, json => json.Contains("\"eventName\":\"quizOpened\""));
        }

        [Fact]
        public async Task AMethodOfAReturnedObjectRunsAndSyncsItsStateOrAnswersItsError()
        {
            await TestApp.StartApp();
            var path = Path.Combine(TestApp.Home, "Documents", "beep.wav");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // Writes a minimal PCM WAV. The RIFF size is 36 + 8000, followed by a 16-byte fmt
                // chunk: format 1, one channel, 8000 Hz, 8000 bytes per second, block align 1, 8
                // bits. Then come 8000 zero data bytes, which is one second of silence.
                w.Write("RIFF"u8); w.Write(36 + 8000); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8); w.Write("data"u8); w.Write(8000); w.Write(new byte[8000]);
            }

            // The reply is the new audio object. FileName appears in JSON form and the object's ID
            // in an "Id: n" form, which the regex captures, minus sign included.
            var loaded = await Ask("device.audio.load?filePath=" + Uri.EscapeDataString(path));
            Assert.Contains("\"FileName\":\"beep.wav\"", loaded);
            Assert.EndsWith(", false);", loaded);
            var id = Regex.Match(loaded, @"Id: (-?\d+)").Groups[1].Value;

            // A returned object's method is called as <id>.<Method>, with positional arguments
            // named 0, 1 and so on. Success also emits a triggerObjectSync script carrying the
            // object's new state.
            Assert.Equal("Mimetra.resolveRequest(\"r1\", null, false);", await Ask(id + ".SetVolume?0=40"));
            Assert.Contains(scripts, s => s.StartsWith("Mimetra.triggerObjectSync(") && s.Contains("\"Volume\":40"));
            // 150 is outside the 0–100 range, so the method's error message comes back with
            // isError true.
            Assert.Equal("Mimetra.resolveRequest(\"r1\", \"Volume must be between 0 and 100\", true);", await Ask(id + ".SetVolume?0=150"));
            api.Dispose();
        }

        [Fact]
        public async Task TheStageTemplateWritesOneLinkPerVisibleTileOfTheHomeStage()
        {
            await TestApp.StartApp();
            // Model for home tile 100, whose stage is expected to be stage 200.
            var model = new LordeBex.ViewModels.CSHTML.RazorModel(App.model.Tiles.GetObjectByID(100L));

            var page = new LordeBex.ViewModels.CSHTML.StageView { Model = model }.GenerateString();

            Assert.Equal(200, model.Stage.stageID);
            // Collects every onclick handler in the generated HTML. Both sides are sorted, so only
            // which links appear and how many times matters, not their order.
            var links = Regex.Matches(page, "onclick=\"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList();
            // Ten child tiles link through navTo with their IDs, while tile 107 calls its own
            // script function instead. No other handler may appear.
            Assert.Equal(new[] { 101, 102, 103, 104, 105, 106, 108, 110, 111, 112 }.Select(id => $"Mimetra.navigation.navTo({id});")
                .Append("runTileJS_107(event);").Order(), links.Order());
            Assert.Contains("async function runTileJS_107(event)", page);
            // A label is still written out although it has no link of its own, while the nested
            // picture's text must not appear at all.
            Assert.Contains("Just a Label", page);
            Assert.DoesNotContain("Nested Picture", page);
        }

        [Fact]
        public async Task AScriptInstructionTileRunsItsScriptAndCompletes()
        {
            await TestApp.StartApp();

            // Runs tile 107's script instruction. WaitAsync turns a hang into a failure after 20
            // seconds.
            await ApplicationAPI.ExecuteAppInstruction(App.model.Tiles.GetObjectByID(107L)).WaitAsync(TimeSpan.FromSeconds(20));

            // The script opens a dialog titled Hello. Answering OK lets it finish, so no dialog
            // stays open for later tests.
            await Until(() => Dialogs.Current?.Title == "Hello");
            Dialogs.Answer("OK");
        }

        [Fact]
        public async Task ThePageOfARealWebViewGetsItsReplyEvaluated()
        {
            await TestApp.StartApp();
            // The web view is read on the UI thread, where the page lives.
            var webView = await UiThread.Instance.Run(() => Task.FromResult(((TilePage)NavHelper.CurrentDisplayedPage()).WebView));
            // True when the view has no handler before Connect. Only then is the handler removed
            // again in finally, so a view already connected by other code keeps its handler.
            var connected = webView.Handler == null;
            await UiThread.Instance.Run(() => Launch.Connect(webView));
            var page = (Android.Webkit.WebView)webView.Handler.PlatformView;
            try
            {
                // The script defining window.Mimetra must have been evaluated before a call from
                // the page can be answered.
                await Until(() => page.Scripts.Any(s => s.Contains("window.Mimetra")));

                // Calls the JavaScript interface the way page script would, with its own request
                // ID w1. The reply is therefore looked for among the scripts the platform view
                // evaluated, not in this class's queue.
                page.CallInterface("jsBridge", "invokeRequest", "w1", "getErrorMessage?code=E0016");

                await Until(() => page.Scripts.Contains("Mimetra.resolveRequest(\"w1\", \"The purchase failed.\", false);"));

                // A window the page opens on its own address loads in a popup view of its own.
                Assert.True(await UiThread.Instance.Run(() => Task.FromResult(page.OpenWindow(page.Url))));
            }
            finally
            {
                if (connected)
                    await UiThread.Instance.Run(() => webView.Handler = null);
            }
        }

        [Fact]
        public async Task AWebsiteInTheInAppBrowserHasNoBridgeToTheApp()
        {
            await TestApp.StartApp();
            await Ask("navigation.navTo?tileID=106");
            // Tile 106 shows a website, and its page is usable once it has a web view.
            await Until(() => NavHelper.CurrentDisplayedPage() is TilePage { DisplayedTile.tileID: 106, WebView: not null });
            var webView = await UiThread.Instance.Run(() => Task.FromResult(((TilePage)NavHelper.CurrentDisplayedPage()).WebView));
            await UiThread.Instance.Run(() => Launch.Connect(webView));
            var page = (Android.Webkit.WebView)webView.Handler.PlatformView;
            try
            {
                // Waits for that website to finish loading (progress 100), so the bridge check
                // runs against it rather than against an earlier document.
                await Until(() => page.Url == "https://client.mimetra.example/pages/browser.html" && page.Progress == 100);

                // This page has no jsBridge interface registered, so the call fails with
                // KeyNotFoundException instead of reaching MimetraAPI.
                Assert.Throws<KeyNotFoundException>(() => page.CallInterface("jsBridge", "invokeRequest", "w2", "getErrorMessage?code=E0016"));
            }
            finally
            {
                NavHelper.GoBack(false);
                await Until(() => NavHelper.CurrentDisplayedPage() is TilePage { DisplayedTile.tileID: 100 });
            }
        }

        [Fact]
        public async Task AFailedOverwritingDownloadKeepsTheFileItWouldHaveReplaced()
        {
            await TestApp.StartApp();
            // The server address is read from STUB_SERVER_URL, so both downloads go to the server
            // the app is talking to.
            var pages = Environment.GetEnvironmentVariable("STUB_SERVER_URL") + "/pages/";

            var saved = await Ask("comms.downloadFile?fileName=kept.html&url=" + Uri.EscapeDataString(pages + "browser.html"));
            // The reply carries the saved path as a quoted string, and the regex takes the quoted
            // text ending in kept.html.
            var path = Regex.Match(saved, "\"([^\"]*kept.html)\"").Groups[1].Value;
            var content = File.ReadAllText(path);
            Assert.NotEmpty(content);

            // Overwriting with a page that does not exist must answer an error. The file from the
            // first download must then still hold its original content.
            Assert.EndsWith(", true);", await Ask("comms.downloadFile?fileName=kept.html&overwrite=true&url=" + Uri.EscapeDataString(pages + "missing.html")));
            Assert.Equal(content, File.ReadAllText(path));
        }

        [Fact]
        public async Task DottedNumbersReadTheSameInACommaCulture()
        {
            await TestApp.StartApp();
            var culture = CultureInfo.CurrentCulture;
            // A comma decimal culture. Instructions, colour strings and CSS all use dots, so
            // parsing and writing must not follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Only the leading 876.2 of the distance is checked. A coordinate such as 13.4
                // read the comma way would change the result or fail to parse.
                Assert.StartsWith("Mimetra.resolveRequest(\"r1\", 876.2", await Ask("device.location.calculateDistance?startLongitude=13.4&startLatitude=52.5&endLongitude=2.35&endLatitude=48.86"));

                var colors = new ColorManager();
                Assert.Equal("#1F3A5F", colors.FromRGBA("#1F3A5F").ToArgbHex());
                // With alpha 0.5, each channel goes halfway toward 255: 100 × 0.5 + 255 × 0.5 =
                // 177.5. That is written as B2, or 178.
                Assert.Equal("#B2B2B2", colors.FromRGBA("rgba(100,100,100,0.5)").ToArgbHex());

                // The 1.5 factor must appear in the CSS with a dot, as in (50vw - 1.5vw).
                var css = App.model.TileStyles.GetObjectByID(0L).ParsedCSS(1.5);
                Assert.Contains("(50vw - 1.5vw)", css);
                Assert.Contains(".defaultTileStyle.tile { background-color: #32D0D1;", css);
                // For background image ID 9999 the placeholder becomes an empty url() rather than
                // staying as template text.
                Assert.Equal(".t{background:url();}", new TileStyle { cssBlock = ".t{background:url(${backgroundImagePath});}", backgroundImageID = 9999 }.ParsedCSS(1.5));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task InDarkModeAMissingColourFallsBackToItsDefaultInvertedOnce()
        {
            await TestApp.StartApp();
            // A fresh database holds no colours, so each one falls back to its default. finally
            // recreates the app's database for later tests.
            TestApp.NewDatabase();
            try
            {
                var colors = new ColorManager { InDarkMode = true };

                // Dark mode turns the dark, text and menu-text defaults white and the background
                // black. A second inversion would bring back the light values.
                Assert.Equal("#FFFFFF", colors.DefaultDark.ToArgbHex());
                Assert.Equal("#FFFFFF", colors.DefaultText.ToArgbHex());
                Assert.Equal("#FFFFFF", colors.MenuText.ToArgbHex());
                Assert.Equal("#000000", colors.DefaultBackground.ToArgbHex());

                var color = new MimetraColor { colorID = 1, hexValue = "#1F3A5F" };
                // An update whose hex value cannot be parsed marks the colour with ParseFailed.
                color.MergeUpdate(new MimetraColor { colorID = 1, hexValue = "nothex" });
                Assert.True(color.ParseFailed);
            }
            finally
            {
                Database.InitializeNewDatabase(AppSettings.DatabaseFilePath);
            }
        }

        [Fact]
        public async Task APushWithALastSyncDateButNoActionIsRegistered()
        {
            await TestApp.StartApp();
            var sink = new Sink();
            var previous = Log.Logger;
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(sink).WriteTo.Logger(previous).CreateLogger();
            try
            {
                // Raises an opened notification whose additional data holds a lastSyncDate but no
                // action.
                OneSignalSDK.DotNet.OneSignal.Default.RaiseOpened(new OneSignalSDK.DotNet.Core.Notification
                {
                    additionalData = new Dictionary<string, object> { ["lastSyncDate"] = "2000-01-01 00:00:00" }
                });
                // The empty first argument in the logged text is the missing action, followed by
                // the sync date as sent.
                Assert.Contains(sink.Events, e => e.MessageTemplate.Text == "LaunchManager.RegisterNotification(, 2000-01-01 00:00:00)");
            }
            finally
            {
                Log.Logger = previous;
            }
        }
    }
}
