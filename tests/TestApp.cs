using GalreBex;
using Stubs.Device;
using Stubs.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The phone stand-in, installed once for all tests, with its storage in a temporary home; each test opens its own database.
    /// </summary>
    public static class TestApp
    {
        public static readonly string Home = Directory.CreateTempSubdirectory("lordebex-tests").FullName;

        static TestApp()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            Phone.Install();
        }

        static Microsoft.AspNetCore.Builder.WebApplication server;

        /// <summary>The server stand-in on a free loopback port; the phone's network sends the app's hosts to it.</summary>
        public static Microsoft.AspNetCore.Builder.WebApplication Server()
        {
            if (server == null)
            {
                server = StubServer.Start(0);
                Environment.SetEnvironmentVariable("STUB_SERVER_URL", $"http://127.0.0.1:{server.Port()}");
            }
            return server;
        }

        static Task started;

        /// <summary>Starts the app once as Android does (MainApplication, MainActivity) and waits for its root page.</summary>
        public static Task StartApp()
        {
            return started ??= Task.Run(async () =>
            {
                Server();
                await Launch.Start();
                for (var waited = 0; !(Launch.Window.Page is RootPage); waited += 100)
                {
                    if (waited > 60000) throw new TimeoutException("The root page did not show");
                    await Task.Delay(100);
                }
            });
        }

        public static string NewDatabase()
        {
            var path = Path.Combine(Home, Guid.NewGuid() + ".sqlite");
            Database.InitializeNewDatabase(path);
            return path;
        }

        public static string SampleModel()
        {
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "Server", "data")))
                dir = Path.GetDirectoryName(dir);
            return File.ReadAllText(Path.Combine(dir, "stubs", "Server", "data", "client", "model.xml"));
        }
    }
}
