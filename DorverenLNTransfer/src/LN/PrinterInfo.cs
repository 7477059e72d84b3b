/*
 * Maps a printer element with public id and desc fields to a PrintDestination, looked up in
 * PrintDestinationCache by connection and id.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("printer")]
    public class PrinterInfo
    {
        public string id;

        public string desc;

        /// <summary>
        /// XmlSerializer skips private fields, so a deserialized instance has a null connection
        /// unless it was built with the string constructor.
        /// </summary>
        private string connection;

        public PrinterInfo(string conn)
        {
            connection = conn;
        }

        public PrinterInfo()
        {
        }

        public PrintDestination ToPrintDestination(bool isPrinter = true)
        {
            return PrintDestinationCache.Instance.GetPrintDestination(connection, id, isPrinter);
        }

        /// <summary>
        /// Only the destination's UNC path is copied into id, and desc stays unset.
        /// </summary>
        public static PrinterInfo Create(string conn, PrintDestination printer)
        {
            return new PrinterInfo(conn)
            {
                id = printer.UNCPath
            };
        }
    }
}
