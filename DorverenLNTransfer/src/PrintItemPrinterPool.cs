using Dorveren.LN.Transfer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Dorveren.LN.Transfer
{
    /// <summary>
    /// Caches one item printer per destination UNC path. There is no locking.
    /// </summary>
    public class PrintItemPrinterPool
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(PrintItemPrinterPool));

        private const string DEFAULT_ITEMPRINTER_TYPE = "Dorveren.LN.Transfer.DefaultPrintItemPrinter";
        private string xpathItemPrinterType = String.Format(
              "./{0}[@{2}='{3}']/{4}[@{5}]|./{1}[@{2}='{3}']/{4}[@{5}]",
              "printer",
              "fileShare",
              "path",
              "{0}",
              "itemPrinter",
              "type");
        private Dictionary<string, IPrintItemPrinter> itemPrinterByName = new Dictionary<string, IPrintItemPrinter>();

        private static PrintItemPrinterPool pool = new PrintItemPrinterPool();

        public static PrintItemPrinterPool Instance
        {
            get { return pool; }
        }
        private PrintItemPrinterPool() { }

        /// <summary>
        /// This operation acquires a new or existing IPrintItemPrinter in the cache based on the PrintDestination input parameter.
        /// </summary>
        public IPrintItemPrinter GetItemPrinter(string conn, PrintDestination printer, XmlNode connectionConfig)
        {
            IPrintItemPrinter itemPrinter = null;
            if (!itemPrinterByName.TryGetValue(printer.UNCPath, out itemPrinter))
            {
                itemPrinter = CreateItemPrinter(conn, printer, connectionConfig);
                itemPrinterByName[printer.UNCPath] = itemPrinter;
            }
            // The configuration is replaced on every request, even for cached printers, so a
            // reload takes effect on the next delivery.
            itemPrinter.Configuration = connectionConfig;
            return itemPrinter;
        }

        /// <summary>
        /// This operation determines if an IPrintItemPrinter exists in the cache. If it is exist, then the IPrintItemPrinter is removed from the cache.
        /// </summary>
        public void DeleteItemPrinterFromCache(IPrintItemPrinter printer)
        {
            string key = printer.PrintDestination.UNCPath;
            if (itemPrinterByName.ContainsKey(key))
                itemPrinterByName.Remove(key);
        }


        /// <summary>
        /// Create a new IPrintItemPrinter for sending print item into the respective print destination. The new IPrintItemPrinter will be created based on
        /// the type that is defined in the configuration. When that type cannot be created, the default item printer is used.
        /// </summary>
        /// <param name="conn">the unique connection name.</param>
        /// <param name="printDestination">the object that uniquely identifies where the report will be published to.</param>
        /// <param name="connectionConfig">The raw XML node configuration for the connection.</param>
        /// <returns>the object that will print the report based on the print destination.</returns>
        private IPrintItemPrinter CreateItemPrinter(string conn, PrintDestination printDestination, XmlNode connectionConfig)
        {
            IPrintItemPrinter itemPrinter = null;
            string itemPrinterType = DEFAULT_ITEMPRINTER_TYPE;

            string xpath = String.Format(xpathItemPrinterType, printDestination.UNCPath);
            XmlNode printDestinationNode = connectionConfig.SelectSingleNode(xpath);
            // A file share with no itemPrinter configured uses FileShareItemPrinter. Printers, and
            // shares that have one configured, create the named type through its (string)
            // constructor; if that fails, the default item printer is used.
            if ((printDestinationNode == null) && printDestination is FileShare)
            {
                itemPrinter = new FileShareItemPrinter(conn);
            }
            else
            {
                if (printDestinationNode != null)
                {
                    itemPrinterType = ((XmlElement)printDestinationNode).GetAttribute("type");
                }

                try
                {
                    itemPrinter = (IPrintItemPrinter)Activator.CreateInstance(Type.GetType(itemPrinterType), new Object[] { conn });
                }
                catch (Exception ex)
                {
                    log.WarnFormat(conn, "Could not create an IPrintItemPrinter for print destination '{0}'. Error: {1}", printDestination.UNCPath, ex.Message);
                    itemPrinter = new DefaultPrintItemPrinter(conn);
                }

            }
            itemPrinter.PrintDestination = printDestination;

            return itemPrinter;
        }
    }
}
