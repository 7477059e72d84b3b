using System;
using System.IO;
using System.Printing;

namespace Dorveren.LN.Transfer.Utils
{
    /// <summary>
    /// Sends bytes to a print queue as they are, as one raw job.
    /// </summary>
    public static class RawPrinterHelper
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(RawPrinterHelper));

        /// <summary>
        /// printerName is "\\server\queue", or the name of a queue on the local print server.
        /// </summary>
        public static PrintResult SendStreamToPrinter(string conn, string printerName, Stream contents)
        {
            try
            {
                // Server and queue as Printer.Initialize splits them: "\\srv\q\x" is "srv" and "q\x".
                bool remote = printerName.StartsWith(@"\\");
                string[] parts = printerName.Split(new[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
                using (PrintServer server = remote ? new PrintServer(@"\\" + parts[0], PrintSystemDesiredAccess.EnumerateServer) : new LocalPrintServer())
                using (PrintQueue queue = remote ? new PrintQueue(server, parts[1], new[] { PrintQueueIndexedProperty.QueueStatus }) : server.GetPrintQueue(printerName))
                using (PrintSystemJobInfo job = queue.AddJob("LN print item"))
                {
                    contents.CopyTo(job.JobStream);
                    log.DebugFormat(conn, "Sent {0} bytes to printer '{1}'", job.JobStream.Length, printerName);
                }
                return new PrintResult(true);
            }
            catch (Exception ex)
            {
                log.ErrorFormat(conn, "Printing to '{0}' failed: {1}", printerName, ex.GetAllMessages());
                return new PrintResult(false, ex.HResult, ex.Message);
            }
        }
    }
}
