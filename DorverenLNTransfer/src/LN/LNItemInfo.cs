/*
 * Carries an LN print item, XML-serialized under the name lnItemInfo, and turns it into the
 * program's PrintItem with contents taken from content or given as a stream.
 */
using System.IO;
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// A print item as LN describes it. content holds the bytes only in the answer to
    /// getPrintItemContent.
    /// </summary>
    [XmlType("lnItemInfo")]
    public class LNItemInfo
    {
        public LNItemID id;
        public string printer;
        public string filename;
        public string originalFilename;
        public string status;
        public string failureReason;
        public byte[] content;

        public LNItemInfo()
        {
        }

        public PrintItem ToPrintItem()
        {
            // A null content gives a PrintItem whose Contents is null.
            return ToPrintItem(content == null ? null : new MemoryStream(content));
        }

        public PrintItem ToPrintItem(Stream contents)
        {
            PrintItem item = new PrintItem();
            // id must be set, or this throws NullReferenceException.
            item.ID = new LNPrintItemID(id.creationdate, id.sequence);
            item.Printer = printer == null ? null : PrintDestinationCache.Instance.GetPrintDestination(null, printer);
            item.Status = ItemStatus.Get(status);
            // An empty or null originalFilename falls back to filename: "" and "a.pdf" give
            // "a.pdf".
            item.Filename = string.IsNullOrEmpty(originalFilename) ? filename : originalFilename;
            item.Contents = contents;
            return item;
        }
    }
}
