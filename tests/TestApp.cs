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
