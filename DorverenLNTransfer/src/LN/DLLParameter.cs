/*
 * Extends XmlParameter with a typed Value. That value is written and read as a nested XML element
 * by XmlSerializer, after the base class has handled its own part.
 */
using Dorveren.LN.WebClient.Dll;
using System.Xml;
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    public class DLLParameter<T> : XmlParameter
    {
        public T Value
        {
            get;
            set;
        }

        public DLLParameter(T obj)
        {
            Value = obj;
        }

        public DLLParameter()
        {
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            // When Value is null, nothing is nested, so only the base content is written.
            if (Value != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T), string.Empty);

                // The shared LNMessageHandler.Namespaces table controls the namespace declarations
                // on the nested element.
                serializer.Serialize(writer, Value, LNMessageHandler.Namespaces);
            }
        }

        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);

            // Steps past the current start tag so that the deserializer begins at the nested
            // element of type T.
            reader.ReadStartElement();

            XmlSerializer serializer = new XmlSerializer(typeof(T), string.Empty);

            Value = (T)serializer.Deserialize(reader);
        }
    }
}
