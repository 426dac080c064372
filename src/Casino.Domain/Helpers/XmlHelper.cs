namespace Casino.Domain.Helpers
{
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Reads and writes objects as XML.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// Writes the object as XML on one line.
        /// </summary>
        public static string SerializeObject<T>(T obj)
        {
            XmlWriterSettings settings = new XmlWriterSettings() { Indent = false, OmitXmlDeclaration = true };
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings))
                {
                    new XmlSerializer(typeof(T)).Serialize(xmlWriter, obj, namespaces);
                }
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Reads the object from XML; null or empty text gives the default.
        /// </summary>
        public static T DeserializeObject<T>(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return default(T);
            }

            using (StringReader stringReader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stringReader);
            }
        }
    }
}
