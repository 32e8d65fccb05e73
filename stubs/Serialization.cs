// Stand-in for the shared plug-in library's helpers: XML serialization with the data contract
// serializer, sequence materialization and the entity mappings base.
namespace Genetec.Plugins.CommonEx.Serialization
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Xml;

    public static class XmlSerializer
    {
        public static string Serialize<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(writer))
                {
                    new DataContractSerializer(typeof(T)).WriteObject(xmlWriter, value);
                }

                return writer.ToString();
            }
        }

        /// <summary>
        /// Reads a value written by Serialize; empty text gives a new value.
        /// </summary>
        public static T Deserialize<T>(string text, string version)
            where T : new()
        {
            if (string.IsNullOrEmpty(text))
            {
                return new T();
            }

            using (var xmlReader = XmlReader.Create(new StringReader(text)))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(xmlReader);
            }
        }
    }
}

namespace Genetec.Plugins.CommonEx.Extensions
{
    using System.Collections.Generic;
    using System.Linq;

    public static class EnumerableExtensions
    {
        public static IReadOnlyCollection<T> Consolidate<T>(this IEnumerable<T> source)
        {
            return source.ToList();
        }
    }
}

namespace Genetec.Plugins.CommonEx.Sdk.Configuration.Mappings
{
    public class EntityMappings
    {
    }
}
