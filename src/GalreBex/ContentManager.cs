/*
 * XML-loadable collection of Content records with no behaviour beyond its base; the element names
 * map incoming load and delete lists.
 */
#nullable enable
using System.Xml.Serialization;

namespace GalreBex;

[XmlRoot("contentList")]
public class ContentManager : DBCollection<Content>
{
    [XmlElement("content")]
    public override List<Content> ObjectsToLoad { get; set; }

    [XmlElement("contentIDToDelete")]
    public override List<long> ObjectIDsToDelete { get; set; }
}
