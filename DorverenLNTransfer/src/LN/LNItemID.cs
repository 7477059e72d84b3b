using System;
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// The LN key of a print item: creation date and sequence, written "creationdate:sequence"
    /// in a PrintItemID (see LNPrintItemID).
    /// </summary>
    [XmlType("lnItemID")]
    public class LNItemID
    {
        public int creationdate;
        public int sequence;

        public LNItemID()
        {
        }

        /// <summary>
        /// Throws FormatException for an id that is not an LN id.
        /// </summary>
        public LNItemID(PrintItemID id)
        {
            string[] parts = id.ID.Split(':');
            if (parts.Length != 2)
            {
                throw new FormatException(string.Format("'{0}' is not an LN print item id", id.ID));
            }
            creationdate = int.Parse(parts[0]);
            sequence = int.Parse(parts[1]);
        }
    }
}
