/*
 * Keeps one XmlSerializer per type and default namespace in a static Hashtable, so repeated
 * requests reuse a serializer instead of building a new one each time. Lookup and insert both run
 * under the table's SyncRoot lock, so concurrent callers asking for the same key get a single
 * shared instance.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace Extension.XMLSerializer
{
    public class XmlSerializerCache
    {
        static readonly Hashtable Table;

        static XmlSerializerCache()
        {
            Table = new Hashtable();
        }

        /// <summary>
        /// The private constructor leaves the static methods as the only way in.
        /// </summary>
        private XmlSerializerCache()
        {
        }

        public static XmlSerializer GetXmlSerializer(Type type)
        {
            return GetXmlSerializer(type, null);
        }

        public static XmlSerializer GetXmlSerializer(Type type, string defaultNamespace)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            var xmlSerializer = default(XmlSerializer);

            lock (Table.SyncRoot)
            {
                // Type Foo.Bar with namespace "ns" gives "Foo.Bar#ns"; a null and an empty
                // namespace both give "Foo.Bar#" and share one serializer.
                string key = type.FullName + "#";

                if (!String.IsNullOrEmpty(defaultNamespace))
                {
                    key += defaultNamespace;
                }

                // Hashtable returns null for an absent key instead of throwing, which the check
                // below relies on.
                var value = Table[key];

                if (value == null)
                {
                    value = new XmlSerializer(type, defaultNamespace);

                    Table.Add(key, value);
                }

                xmlSerializer = value as XmlSerializer;
            }

            return xmlSerializer;
        }
    }
}
