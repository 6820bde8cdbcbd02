/*
 * Converts objects to XML bytes or to a single-line XML string with XmlSerializer, and reads XML
 * bytes back into an object. A null input gives null in every method.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Meltavex.Utilities.Extensions
{
    public static class XMLSerializationHelper
    {
        public static byte[] Serialize<T>(T someObject)
            where T : class
        {
            byte[] serialized = null;
            if (someObject != null)
            {
                using (MemoryStream xmlStream = new MemoryStream())
                {
                    // The serializer is built for the runtime type, so a derived object passed as
                    // its base type is written with its own members.
                    XmlSerializer serializer = new XmlSerializer(someObject.GetType());
                    serializer.Serialize(xmlStream, someObject);
                    serialized = xmlStream.ToArray();
                }
            }
            return serialized;
        }

        public static string SerializeToString<T>(T anInstance)
            where T : class
        {
            string xmlString = null;
            if (anInstance != null)
            {
                // Unlike Serialize, this uses the declared T rather than the runtime type.
                var serializer = new XmlSerializer(typeof(T));
                var stringBuilder = new System.Text.StringBuilder();
                // No XML declaration and no line breaks or indentation, so the whole document
                // comes out on one line.
                var settings = new XmlWriterSettings
                {
                    OmitXmlDeclaration = true,
                    Indent = false,
                    NewLineHandling = NewLineHandling.None,
                    NewLineOnAttributes = false
                };
                using (var textWriter = XmlWriter.Create(stringBuilder, settings))
                {
                    serializer.Serialize(textWriter, anInstance);
                }
                return stringBuilder.ToString();
            }
            return xmlString;
        }

        public static T Deserialize<T>(object someObject, T targetType)
            where T : class
        {
            T output = null;
            if (someObject != null)
            {
                // someObject must be a byte[]; any other type makes the cast throw
                // InvalidCastException.
                using (MemoryStream xmlStream = new MemoryStream((byte[])someObject)) 
                {
                    // targetType only supplies its runtime type, so it must be a non-null instance
                    // of the type to read.
                    XmlSerializer serializer = new XmlSerializer(targetType.GetType());
                    // Input that contains a DTD makes the reader throw an XmlException, and with
                    // no resolver no external resource is fetched.
                    var readerSettings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };
                    using (var xmlReader = XmlReader.Create(xmlStream, readerSettings))
                    {
                        output = (T)serializer.Deserialize(xmlReader);
                    }
                }
            }
            return output;
        }
    }
}
