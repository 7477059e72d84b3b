/*
 * Prints a print item asynchronously to a settable print destination, using an XML configuration
 * node.
 */
using System.Threading.Tasks;
using System.Xml;

namespace Dorveren.LN.Transfer
{
    public interface IPrintItemPrinter
    {
        XmlNode Configuration { get; set; }

        PrintDestination PrintDestination { get; set; }

        Task<PrintResult> PrintAsync(PrintItem printItem);
    }
}
