/*
 * Sends a print item's raw contents to a printer on a thread-pool task, returning whatever
 * PrintResult RawPrinterHelper produces.
 */
using System.Threading.Tasks;
using System.Xml;

using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer
{
    /// <summary>
    /// The default class for printing a print item.
    /// </summary>
    public class DefaultPrintItemPrinter : IPrintItemPrinter
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(DefaultPrintItemPrinter));

        /// <summary>
        /// Connection id passed to each log call and to the raw print helper.
        /// </summary>
        private string connection;

        public XmlNode Configuration { get; set; }

        public PrintDestination PrintDestination { get; set; }

        public DefaultPrintItemPrinter(string conn)
        {
            connection = conn;
        }

        public Task<PrintResult> PrintAsync(PrintItem printItem)
        {
            return Task.Run(() =>
                {
                    // The target is the item's own Printer, not the PrintDestination property set
                    // on this printer.
                    PrintDestination destination = printItem.Printer;
                    log.InfoFormat(connection, "Sending print item '{0}' to print destination {1}", printItem.Filename, destination.UNCPath);

                    return RawPrinterHelper.SendStreamToPrinter(connection, destination.UNCPath, printItem.Contents);
                });
        }
    }
}
