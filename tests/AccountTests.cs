/*
 * Checks the account and download features against the stub server. Each test starts the app with
 * TestApp.StartApp and drives it in one of two ways: directly through Authentication, or through
 * the page bridge, where Page feeds one instruction to MimetraAPI and returns the script it
 * replies with. The test then compares local state with the server's own copies from Server().User
 * and Server().Account. Local state here means Authentication, the SQLite file at
 * AppSettings.DatabaseFilePath and the resource library. Authentication is static and shared by
 * every test, so tests that sign in sign out again at the end, most of them in a finally block.
 */
using GalreBex;
using GalreBex.Utilities.Authentication;
using Microsoft.Data.Sqlite;
using Stubs.Server;
using Xunit;

namespace Tests
{
    public class AccountTests
    {
        /// <summary>
        /// These must name a user that the stub server's client data holds with this password,
        /// because the sign-in tests and ServerFavourites look the user up by this username.
        /// </summary>
        const string User = "test@example.com", Password = "password1";

        /// <summary>The reply script the page gets for one bridge instruction.</summary>
        static async Task<string> Page(string instruction)
        {
            // MimetraAPI gets Enqueue as its script sink. Single() fails the test unless the
            // instruction produced exactly one reply script. "r" is the request id that comes back
            // as the first argument of Mimetra.resolveRequest.
            var scripts = new Queue<string>();
            await new MimetraAPI(scripts.Enqueue).HandleRequest(instruction, "r");
            return scripts.Single();
        }

        [Fact]
        public async Task TheTestUserSignsInAndAWrongPasswordIsRefused()
        {
            await TestApp.StartApp();

            var refused = await Page($"account.attemptSignIn?username={User}&password=wrong");
            // The reply carries the 401 status of the refused sign-in. Its last argument is true
            // on failure, while the successful sign-in below ends with false.
            Assert.Contains("401", refused);
            Assert.EndsWith(", true);", refused);
            Assert.False(Authentication.Authenticated);

            Assert.Equal("Mimetra.resolveRequest(\"r\", true, false);", await Page($"account.attemptSignIn?username={User}&password={Password}"));
            // The signed-in subscriber must carry the uuid stored in the server's user record,
            // showing that the identity came from the server.
            Assert.Equal((string)TestApp.Server().User(User).Element("uuid"), Authentication.Subscriber.Uuid);
            await Authentication.SignOut();
        }

        static IEnumerable<System.Xml.Linq.XElement> ServerFavourites() =>
            TestApp.Server().Account(User).Element("favouriteList").Elements("favourite");

        [Fact]
        public async Task AFavouriteAddedWhileSignedInReachesTheServerWithAServerIDAndItsRemovalFollows()
        {
            await TestApp.StartApp();
            Assert.True(await Authentication.SignIn(User, Password));
            try
            {
                await Page("account.favourite.add?tileID=103");
                // Sync is awaited before any check so the change has reached the server's stored
                // account. A positive favouriteID shows the local row took the ID the server
                // assigned, and the next assert matches it against the server copy.
                await Authentication.Sync();

                var favourite = Assert.Single(Authentication.CurrentAccount.Favourites.GetAllObjects(), f => f.tileUUID == "t-103");
                Assert.True(favourite.favouriteID > 0);
                Assert.Contains(ServerFavourites(), f => (long)f.Element("favouriteID") == favourite.favouriteID && (string)f.Element("tileUUID") == "t-103");

                await Page("account.favourite.remove?tileID=103");
                await Authentication.Sync();
                // Removal is checked only after another Sync, since the server copy changes only
                // once the removal has been sent.
                Assert.DoesNotContain(ServerFavourites(), f => (string)f.Element("tileUUID") == "t-103");
            }
            finally
            {
                await Authentication.SignOut();
            }
        }

        [Fact]
        public async Task AnAcceptedPolicyIsStoredOnceWithTheServerIDAndMarkedSynced()
        {
            await TestApp.StartApp();
            Assert.True(await Authentication.SignIn(User, Password));
            try
            {
                await Page("account.policy.accept?tileID=105");
                await Authentication.Sync();

                // The local database is read directly. The first Read must find one row for t-105
                // with a positive server ID and synced set. The second Read must find nothing,
                // which proves the acceptance was not stored twice.
                using var db = new SqliteConnection("Data Source=" + AppSettings.DatabaseFilePath);
                db.Open();
                using var rows = db.CreateCommand();
                rows.CommandText = "SELECT policyAcceptanceID, synced FROM policyAcceptance WHERE tileUUID = 't-105'";
                using var row = rows.ExecuteReader();
                Assert.True(row.Read() && row.GetInt64(0) > 0 && row.GetBoolean(1));
                Assert.False(row.Read());
                // Nothing may be left waiting in the accepted-policy list's _ObjectsToLoad after
                // the sync.
                Assert.Empty(Authentication.CurrentAccount.AcceptedPolicies._ObjectsToLoad);
            }
            finally
            {
                await Authentication.SignOut();
            }
        }

        [Fact]
        public async Task TheStartFilledANewDatabaseAndUnzippedTheRequiredResources()
        {
            await TestApp.StartApp();

            using var db = new SqliteConnection("Data Source=" + AppSettings.DatabaseFilePath);
            db.Open();
            using var count = db.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM tile WHERE tileID > 0";
            // The expected 15 follows the tile count in the stub server's client model, so it must
            // change whenever that data does.
            Assert.Equal(15L, (long)count.ExecuteScalar());
            foreach (var (uuid, file) in new[] { ("r-501-guide", "guide.pdf"), ("r-504-policy", "policy.html") })
            {
                // Each required resource, as unzipped into the resource library, must match the
                // server's source file byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(ServerData(), "resources", uuid, file)),
                    File.ReadAllBytes(Path.Combine(AppSettings.ResourceLibraryPath, uuid, file)));
            }
        }

        static string ServerData()
        {
            var dir = AppContext.BaseDirectory;
            // Climbs from the build output folder towards the root until stubs/Server/data
            // appears. If it never does, GetDirectoryName finally yields null and Path.Combine
            // throws ArgumentNullException.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "Server", "data")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "Server", "data", "client");
        }

        [Fact]
        public async Task SignOutClearsTheAccount()
        {
            await TestApp.StartApp();
            Assert.True(await Authentication.SignIn(User, Password));
            await Page("account.favourite.add?tileID=104");
            await Authentication.Sync();
            // The token is kept so that, after signing out, the test can show the server no longer
            // renews it.
            var signedIn = Authentication.Subscriber.AuthToken;

            // A successful sign-out resolves the page request with null and false.
            Assert.Equal("Mimetra.resolveRequest(\"r\", null, false);", await Page("account.signOut"));

            Assert.False(Authentication.Authenticated);
            Assert.Equal("", Authentication.CurrentAccount.Favourites.Username);
            Assert.DoesNotContain(Authentication.CurrentAccount.Favourites.GetAllObjects(), f => f.tileUUID == "t-104");
            Assert.Null(Authentication.CurrentAccount.CustomData);
            // Renewing with the old token must fail with Unauthorized, which proves the sign-out
            // also revoked the token at the server, not just locally.
            var refused = await Assert.ThrowsAsync<CommunicationErrorException>(() => new MimetraAuthenticator().Renew(new Credentials { AuthToken = signedIn }));
            Assert.Equal(GalreBex.HttpStatusCode.Unauthorized, refused.ErrorCode);

            // Signs in again only to remove favourite 104, so the server account does not keep it
            // for later tests.
            Assert.True(await Authentication.SignIn(User, Password));
            await Page("account.favourite.remove?tileID=104");
            await Authentication.SignOut();
        }

        [Fact]
        public async Task ATokenTheServerRevokedSignsOutLocallyOnSync()
        {
            await TestApp.StartApp();
            Assert.True(await Authentication.SignIn(User, Password));
            // The token is revoked at the server while the local session still holds it. The
            // page's sync must then report a failure and sign out locally.
            await new MimetraAuthenticator().SignOut(Authentication.Subscriber);
            try
            {
                Assert.EndsWith(", true);", await Page("account.sync"));
                Assert.False(Authentication.Authenticated);
                Assert.Equal("", Authentication.CurrentAccount.Favourites.Username);
            }
            finally
            {
                await Authentication.SignOut();
            }
        }

        [Fact]
        public async Task RequiredDownloadsThatAllFailStillFillTheLoadBar()
        {
            await TestApp.StartApp();
            // Both downloads are required and both must fail. The first names a resource the
            // server does not have, and the second has no size (bites unset).
            var unknown = new Resource { resourceID = -1, resourceUUID = "r-unknown", fileName = "gone.pdf", bites = 100, required = true };
            var sizeless = new Resource { resourceID = -2, resourceUUID = "r-sizeless", fileName = "gone.pdf", required = true };
            var notifier = new ProgressNotifier(true, new IDownloadable[] { unknown, sizeless });

            var downloads = notifier.Start();
            // WhenAny against a 30-second delay makes a hang fail the assert instead of blocking
            // the test. A DownloadPercentage of 1 is a full bar even though nothing arrived.
            Assert.Same(downloads, await Task.WhenAny(downloads, Task.Delay(30000)));
            Assert.Equal(1, notifier.DownloadPercentage);
            Assert.Equal(2, notifier.FailedResources.Count);
        }

        [Fact]
        public async Task ASyncStillUnauthorizedAfterARenewalRetriesOnceAndSignsOut()
        {
            await TestApp.StartApp();
            Assert.True(await Authentication.SignIn(User, Password));
            // The current credentials are serialised so the fake server can answer each renewal
            // (authenticate) with them.
            var renewed = XMLUtil.SerializeObject(Authentication.Subscriber);
            // Binding port 0 makes the system pick a free port. The number is read and the
            // listener released so HttpListener can take that port.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            var number = ((System.Net.IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            // A server that renews the token but keeps refusing the account sync.
            using var server = new System.Net.HttpListener();
            server.Prefixes.Add($"http://+:{number}/");
            server.Start();
            var syncs = 0;
            _ = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    var context = await server.GetContextAsync();
                    // Every accountSync gets 401, authenticate gets the saved credentials, and any
                    // other path gets an empty 200.
                    if (context.Request.Url.AbsolutePath.EndsWith("accountSync")) { Interlocked.Increment(ref syncs); context.Response.StatusCode = 401; }
                    else if (context.Request.Url.AbsolutePath.EndsWith("authenticate")) context.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(renewed));
                    context.Response.Close();
                }
            });
            var real = Environment.GetEnvironmentVariable("STUB_SERVER_URL");
            // The test relies on STUB_SERVER_URL pointing the app at this listener. The previous
            // value is put back in finally.
            Environment.SetEnvironmentVariable("STUB_SERVER_URL", $"http://127.0.0.1:{number}");
            try
            {
                await Assert.ThrowsAsync<CommunicationErrorException>(() => Authentication.Sync().WaitAsync(TimeSpan.FromSeconds(20)));
                // Two syncs means the first was refused, the token was renewed, and exactly one
                // retry was also refused before the app gave up and signed out.
                Assert.Equal(2, syncs);
                Assert.False(Authentication.Authenticated);
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_SERVER_URL", real);
                await Authentication.SignOut();
            }
        }

        [Fact]
        public async Task ADownloadCancelledAndAskedForAgainBeforeItRanEndsBothRequests()
        {
            await TestApp.StartApp();
            var premium = new Resource { resourceID = -3, resourceUUID = "r-505-premium", fileName = "premium.html", bites = App.model.Resources.GetObjectByID(505L).bites };
            // Downloads that wait keep every slot of the queue busy, so the first request is still queued when cancelled.
            var gate = new TaskCompletionSource();
            // Every parallel download slot is filled with a task blocked on gate, so the premium
            // download is still queued when it is cancelled and requested again.
            for (var i = 0; i < AppSettings.ParallelDownloadMax; i++)
                PriorityTaskQueue.Enqueue(new Task(() => gate.Task.Wait()), false);

            var first = premium.DownloadResources();
            premium.CancelDownload();
            var second = premium.DownloadResources();
            // Releasing the gate frees the slots. Both the cancelled request and the repeated one
            // must then finish within 30 seconds, leaving the file Completed.
            gate.SetResult();
            try
            {
                await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(30));
                Assert.Equal(FileDownloadStatus.Completed, premium.FileDownloadStatus);
            }
            finally
            {
                // The downloaded file is deleted so that later tests see the premium resource
                // absent again.
                premium.DeleteResource();
            }
        }
    }
}
