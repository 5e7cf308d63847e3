using GalreBex;
using Stubs.Server;
using Xunit;

namespace Tests
{
    public class DataLayerTests : IDisposable
    {
        readonly AppModel appModel = App.model;

        /// <summary>Each test works on its own database; the app's own database and model come back after it.</summary>
        public void Dispose()
        {
            Database.InitializeNewDatabase(AppSettings.DatabaseFilePath);
            App.model = appModel;
        }

        /// <summary>The update with the record that starts with this element modified at the given time.</summary>
        static string Modified(string xml, string record, string date)
        {
            var modified = xml.IndexOf("<dateTimeModified>", xml.IndexOf(record));
            return xml.Remove(modified, "<dateTimeModified>2025-01-01 00:00:00".Length).Insert(modified, $"<dateTimeModified>{date}");
        }

        static AppModel Merge(string xml) => App.model = new AppModel(XMLUtil.DeserializeObject<AppModel>(xml));

        [Fact]
        public void SampleUpdateFillsANewDatabase()
        {
            TestApp.NewDatabase();
            var model = Merge(TestApp.SampleModel());

            Assert.Equal("guide.pdf", model.Tiles.GetObjectByID(102L).LinkedContent.BlobResource.fileName);
            Assert.Equal(200, model.Tiles.GetObjectByID(100L).LinkedStage.stageID);
            Assert.Contains(model.Stages.GetObjectByID(200L).Children, stageTile => stageTile.Tile.tileID == 105);
            Assert.Equal("Sample App", model.Defaults.applicationName);
        }

        [Fact]
        public void SecondMergeUpdatesChangedRowsAndDeletesRemovedOnes()
        {
            TestApp.NewDatabase();
            var sample = TestApp.SampleModel();
            Merge(sample);

            var changed = sample.Replace("<title>Article (HTML)</title>", "<title>Article, revised</title>")
                .Replace("<tileList>", "<tileList><tileIDToDelete>109</tileIDToDelete>");
            Merge(Modified(changed, "<tileID>103</tileID>", "2025-02-01 00:00:00"));

            var reloaded = App.model = new AppModel(null);
            Assert.Equal("Article, revised", reloaded.Tiles.GetObjectByID(103L).title);
            Assert.Null(reloaded.Tiles.GetObjectByID(109L, true));
            Assert.NotNull(reloaded.Tiles.GetObjectByID(108L, true));
        }

        [Fact]
        public void AColumnAddedByTheServerKeepsItsRowsAcrossARestart()
        {
            var path = TestApp.NewDatabase();
            var sample = TestApp.SampleModel();
            string WithNewField(string date) => Modified(sample.Replace("<tileID>104</tileID>", $"<tileID>104</tileID><extraNote>{date}</extraNote>"), "<tileID>104</tileID>", date);
            Merge(WithNewField("2025-03-01 00:00:00"));

            Database.InitializeNewDatabase(path);
            var model = Merge(WithNewField("2025-04-01 00:00:00"));

            Assert.Equal("2025-04-01 00:00:00", model.Tiles.GetObjectByID(104L).dateTimeModified);
            Assert.Equal("2025-04-01 00:00:00", Database.ExecuteQuery("SELECT extraNote FROM tile WHERE tileID = 104").Select(row => row["extraNote"].ToString()).Single());
            Assert.Equal(15, new AppModel(null).Tiles.GetAllObjects().Count());
        }

        [Fact]
        public void AStyleLookupAfterADataResetEndsWithoutAStyle()
        {
            TestApp.NewDatabase();
            // The defaults name a style the app does not hold.
            var model = Merge(TestApp.SampleModel().Replace("<defaultTileStyleID>1<", "<defaultTileStyleID>9<"));
            // A data reset, as a start after an upgrade runs it, removes the built-in default record too.
            Database.EmptyNonFixedTables();

            Assert.Null(model.TileStyles.GetObjectByID(999L));
        }

        [Fact]
        public void AnOutdatedDatabaseIsBroughtUpToDateOnStart()
        {
            var path = TestApp.NewDatabase();
            Merge(TestApp.SampleModel());
            var styles = Database.ExecuteQuery("SELECT * FROM stageStyle WHERE stageStyleID != 0").Count();
            // As an older version left it: stageStyle without its last column, alarmNotification with a nullable
            // FirstOccurrence holding NULL, no favourite table, each recorded at an older version (the version table
            // is missing from a database opened after another one in the same process).
            var alarms = Database.ExecuteQuery("SELECT sql FROM sqlite_master WHERE name = 'alarmNotification'").Select(row => row.GetString(0)).Single();
            Database.ExecuteNonQuery("ALTER TABLE stageStyle DROP COLUMN tileSpacing; DROP TABLE alarmNotification; " + alarms.Replace("\"FirstOccurrence\" TEXT NOT NULL", "\"FirstOccurrence\" TEXT")
                + "; INSERT INTO alarmNotification (Id, Interval, synced, deleted) VALUES (1, 0, 1, 0); DROP TABLE favourite; CREATE TABLE IF NOT EXISTS tableVersion_DBMS (DBTableName TEXT PRIMARY KEY, Version TEXT);"
                + " INSERT OR REPLACE INTO tableVersion_DBMS VALUES ('stageStyle', '2.0.2'), ('alarmNotification', '2.0.2'), ('favourite', '2.0.2');");

            Database.InitializeNewDatabase(path);

            Assert.Equal(styles, Database.ExecuteQuery("SELECT tileSpacing FROM stageStyle WHERE stageStyleID != 0").Count());
            Assert.Equal("", Database.ExecuteQuery("SELECT FirstOccurrence FROM alarmNotification").Select(row => row.GetString(0)).Single());
            Assert.Empty(Database.ExecuteQuery("SELECT * FROM favourite"));
        }

        [Fact]
        public void DefaultsWithAFieldNamedLikeAColumnInAnotherCaseStillMerge()
        {
            TestApp.NewDatabase();
            var model = Merge(TestApp.SampleModel().Replace("<AppDefaults>", "<AppDefaults><ApplicationName>Other</ApplicationName>"));

            Assert.Equal("Sample App", model.Defaults.applicationName);
        }
    }

    /// <summary>Requests of the running app (a class of their own: DataLayerTests puts back the model it found).</summary>
    public class ServerRequestTests
    {
        [Fact]
        public async Task APostWithoutDataIsSentWithAnEmptyBody()
        {
            await TestApp.StartApp();

            Assert.Equal("", await new GalreBex.WebJSAPI.CommsAPI().Post(Environment.GetEnvironmentVariable("STUB_SERVER_URL") + "/ws/Ping", null));
        }

        [Fact]
        public async Task EventsSavedWhileTheServerIsDownKeepTheirSearchTerm()
        {
            await TestApp.StartApp();
            var server = AppSettings.ENTITLEMENT_BASE_URL;
            AppSettings.ENTITLEMENT_BASE_URL = "http://127.0.0.1:1/";
            await AnalyticsService.TrackEvent(EventCategory.Searched, "guide");
            // The forced send on close fails, so the events go to the file; the next start reloads and sends them.
            await AnalyticsService.TrackEvent(EventCategory.Closed);
            AppSettings.ENTITLEMENT_BASE_URL = server;
            await AnalyticsService.TrackEvent(EventCategory.Opened);
            await AnalyticsService.TrackEvent(EventCategory.Closed);

            Assert.Contains(TestApp.Server().Events(), e => e.EventType == "Searched" && e.Json.Contains("\"searchTerm\":\"guide\""));
        }
    }
}
