/*
 * Base for LN response bodies, holding any error text from an errormessage element.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    public abstract class LNResponse
    {
        [XmlElement("errormessage")]
        public string ErrorMessage
        {
            get;
            set;
        }

        protected LNResponse()
        {
        }
    }
}
