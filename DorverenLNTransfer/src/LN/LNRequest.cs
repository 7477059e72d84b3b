/*
 * Base for LN request bodies, each of which serializes a version attribute v fixed at 3.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    public abstract class LNRequest
    {
        [XmlAttribute("v")]
        public int Version
        {
            get
            {
                return 3;
            }
            // The empty setter lets XmlSerializer treat Version as read/write, but any value it
            // reads is discarded.
            set
            {
            }
        }

        protected LNRequest()
        {
        }
    }
}
