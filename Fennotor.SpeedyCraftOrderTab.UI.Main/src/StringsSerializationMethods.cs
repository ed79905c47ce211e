/*
 * Converts objects to and from XML strings with XmlSerializer; SCMainSettings uses the reading
 * side for its stored settings.
 */
using System.IO;
using System.Xml.Serialization;
using System.Text;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public static class StringsSerializationMethods
    {
        public static string SerializeToString(object obj)
        {
            var serializer = new XmlSerializer(obj.GetType());
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                // StringWriter reports UTF-16, so the XML declaration written here names utf-16,
                // which matches the Unicode bytes used when reading back.
                return writer.ToString();
            }
        }

        public static T DeserializeFromString<T>(string xmlString)
        {
            // Null or blank input returns default(T), which is null for reference types, instead
            // of throwing.
            if (string.IsNullOrWhiteSpace(xmlString)) return default(T);
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(xmlString)))
            {
                var xs = new XmlSerializer(typeof(T));
                return (T)xs.Deserialize(ms);
            }
        }
    }
}
