/*
 * Keeps one shared PrintDestination per UNC path for the whole process, created on first request
 * and reused after that.
 */
namespace Dorveren.LN.Transfer
{
    public class PrintDestinationCache
    {
        private System.Collections.Generic.Dictionary<string, PrintDestination> printDestinations = new System.Collections.Generic.Dictionary<string, PrintDestination>();

        public static PrintDestinationCache Instance
        {
            get { return singleton; }
        }
        private PrintDestinationCache() { }

        /// <summary>
        /// isPrinter only matters on the first call for a path: later calls return the cached
        /// object whatever kind is asked, so a path first cached as a Printer stays a Printer. A
        /// new object is initialized with the path before it is stored.
        /// </summary>
        public PrintDestination GetPrintDestination(string conn, string uncPath, bool isPrinter = true)
        {
            PrintDestination destination = null;
            if (!printDestinations.TryGetValue(uncPath, out destination))
            {
                if (isPrinter)
                {
                    destination = new Printer();
                }
                else
                {
                    destination = new FileShare(conn);
                }
                destination.Initialize(uncPath);
                printDestinations[uncPath] = destination;
            }
            return destination;
        }

        private static PrintDestinationCache singleton = new PrintDestinationCache();
    }
}
