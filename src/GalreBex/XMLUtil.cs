/*
 * Turns objects into XML text and back with XmlSerializer, using the object's runtime type when
 * writing and T when reading.
 */
using System.Xml;
using System.Xml.Serialization;

namespace GalreBex
{
    /// <summary>
    /// XmlSerializer round trips for the server's documents, written without a declaration or namespaces.
    /// </summary>
    public static class XMLUtil
    {
        public static string SerializeObject(object obj)
        {
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            using var writer = new StringWriter();
            // Disposing this writer at the end of the statement flushes it into the StringWriter
            // before ToString reads it. The single empty qualified name keeps the serializer from
            // adding xsi and xsd namespace declarations.
            using (var xml = XmlWriter.Create(writer, settings))
                new XmlSerializer(obj.GetType()).Serialize(xml, obj, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
            return writer.ToString();
        }

        public static T DeserializeObject<T>(string xml)
        {
            using var reader = new StringReader(xml);
            return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
