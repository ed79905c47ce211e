// Stand-in for Fennotor.Common.Utils: the XML helpers the plug-ins call. Not the maker's code.
using System.IO;
using System.Xml.Serialization;

namespace Fennotor.Common.Utils
{
    public static class SerializeUtils
    {
        /// <summary>XmlSerializer round trip; invalid XML throws.</summary>
        public static T FromXmlString<T>(this string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public static string ToXmlString<T>(T obj)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                return writer.ToString();
            }
        }
    }
}
