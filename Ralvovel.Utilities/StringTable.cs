/*
 * Maps string keys to strings, and reads and writes them through IXmlSerializable as item elements
 * under the root element. Each key sits in a key attribute and its text is the element content.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Ralvovel.Utilities
{
    /// <summary>Strings by key, stored as &lt;root&gt;&lt;item key="..."&gt;text&lt;/item&gt;&lt;/root&gt;.</summary>
    [XmlRoot("root")]
    public class StringTable : Dictionary<string, string>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            bool empty = reader.IsEmptyElement;
            // The empty flag must be read before ReadStartElement, because a self-closing root has
            // no end tag to read afterwards.
            reader.ReadStartElement();
            if (empty)
            {
                return;
            }
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                // A repeated key keeps the last text, and ReadElementContentAsString also moves
                // the reader past the item.
                this[reader.GetAttribute("key")] = reader.ReadElementContentAsString();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (KeyValuePair<string, string> pair in this)
            {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("key", pair.Key);
                writer.WriteString(pair.Value);
                writer.WriteEndElement();
            }
        }
    }
}
