using System.Xml.Serialization;

namespace GalreBex
{
    /// <summary>
    /// The Mimetra AppFactory service stores its database as an XML file. Since this object has no CRUD endpoints,
    /// it is serialized via XML and returned with each app download via AppFactory to avoid an extra API call.
    /// </summary>
    [DBTableSchema("appDefault")]
    [XmlRoot]
    public class AppDefaults : DBSingleRecordTable<AppDefaults>
    {
        [DBColumnSchema]
        [XmlElement]
        public string applicationName { get; set; }

        [DBColumnSchema]
        [XmlElement]
        public long defaultTileStyleID { get; set; }

        [DBColumnSchema]
        [XmlElement]
        public long defaultStageStyleID { get; set; }

        [DBColumnSchema]
        [XmlElement]
        public string applicationDescription { get; set; }

        [DBColumnSchema]
        [XmlElement]
        public string serverVersion { get; set; }

        [DBColumnSchema]
        [XmlElement]
        public bool openMenuWithSwipe { get; set; }

        [DBColumnSchema]
        [XmlElement]
        public string homeTileID { get; set; }

        [DBColumnSchema]
        [XmlElement]
        public string authenticatedHomeTileID { get; set; }

        [DBColumnSchema]
        [XmlElement]
        public string dateTimeCreated { get; set; }

        [DBColumnSchema]
        [XmlElement]
        public string dateTimeModified { get; set; }
    }
}
