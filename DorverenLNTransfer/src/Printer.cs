/*
 * Tracks whether a print queue, local or on a print server, can take work. Status answers from a
 * static per-name cache shared by all Printer instances and guarded by lockObject, asking the
 * print system only when the cached entry is older than one minute for an offline queue or ten
 * minutes otherwise. ForceOffline and ForceOnline overwrite an existing entry and restart its
 * wait. Initialize must run first, since it sets the name that keys the cache and splits it into
 * server and queue.
 */
using Dorveren.LN.Transfer.Utils;
using System;
using System.Collections.Generic;
using System.Printing;

namespace Dorveren.LN.Transfer
{
    public class Printer : PrintDestination
    {
        /// <summary>
        /// One cached entry per queue name: the last status seen and when it was recorded.
        /// </summary>
        public class PrinterCache
        {
            public DateTime lastCall;
            public PrintQueueStatus status = PrintQueueStatus.NotAvailable;
        }

        private string connection;

        private string uncName;

        private string serverName;

        private string queueName;

        /// <summary>
        /// Asks PrintQueue to load only QueueStatus, the one property Status reads.
        /// </summary>
        private static readonly PrintQueueIndexedProperty[] QUEUE_PROPERTY_FILTER = new PrintQueueIndexedProperty[] { PrintQueueIndexedProperty.QueueStatus };

        /// <summary>
        /// Shared by every Printer and keyed by the normalized name; the dictionary is read and
        /// changed under lockObject.
        /// </summary>
        private static Dictionary<string, PrinterCache> printers = new Dictionary<string, PrinterCache>();
        private static object lockObject = new object();
        /// <summary>
        /// Availability status will be cached this number of minutes before being checked again
        /// </summary>
        private static int OFFLINE_WAIT = 1;
        /// <summary>
        /// Cache minutes for any status without the Offline flag.
        /// </summary>
        private static int ONLINE_WAIT = 10;

        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(Printer));

        public Printer(string conn)
        {
            connection = conn;
        }

        /// <summary>
        /// Manually forcing printer Offline status for the printers specified with uncName (for example \\\\printserver\\queue_name).
        /// </summary>
        /// <param name="uncName"></param>
        public static void ForceOffline(string uncName)
        {
            // Only an entry already created by Status is changed; an unknown name is ignored.
            // Setting lastCall to now keeps the forced Offline for OFFLINE_WAIT minutes.
            lock (lockObject)
            {
                if (printers.ContainsKey(uncName))
                {
                    var printer = printers[uncName];
                    printer.status = PrintQueueStatus.Offline;
                    printer.lastCall = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Manually forcing printer Online status for the printers specified with uncName (for example \\\\printserver\\queue_name).
        /// </summary>
        /// <param name="uncName"></param>
        public static void ForceOnline(string uncName)
        {
            lock (lockObject)
            {
                if (printers.ContainsKey(uncName))
                {
                    var printer = printers[uncName];
                    // None has no failure flag, so IsAvailable reads it as available for the next
                    // ONLINE_WAIT minutes.
                    printer.status = PrintQueueStatus.None;
                    printer.lastCall = DateTime.Now;
                }
            }
        }

        public PrintQueueStatus Status
        {
            get
            {
                PrinterCache printer = null;
                DateTime lastCall;
                lock (lockObject)
                {
                    if (!printers.ContainsKey(uncName))
                    {
                        PrinterCache printerCache = new PrinterCache();
                        // Dated an hour back so the first read is stale under either wait and
                        // queries the print system.
                        printerCache.lastCall = DateTime.Now.AddHours(-1);
                        printerCache.status = PrintQueueStatus.NotAvailable;
                        printers.Add(uncName, printerCache);
                    }
                    printer = printers[uncName];
                    // lastCall is copied so the write-back below can tell whether the entry
                    // changed while the server was asked.
                    lastCall = printer.lastCall;
                    log.DebugFormat(connection, LNTransferAgent.RESOURCES.getFormattedString("2068T", uncName, printer.status));
                }

                // The server is asked outside the lock, so two threads may both query it; the
                // first result is kept.
                TimeSpan diff = DateTime.Now - lastCall;
                // E.g. a cached Offline recorded 30 seconds ago gives 0.5 < 1 and is returned; a
                // cached None recorded 12 minutes ago gives 12 >= 10 and is queried again.
                int cacheMin = IsOffline(printer.status) ? OFFLINE_WAIT : ONLINE_WAIT;
                if (diff.TotalMinutes < cacheMin)
                {
                    return printer.status;
                }

                // Stays NotAvailable if the query throws; the cache is then left unchanged, so the
                // next read asks again.
                PrintQueueStatus rc = PrintQueueStatus.NotAvailable;
                PrintServer server = null;
                PrintQueue queue = null;
                try
                {
                    DateTime start = DateTime.Now;
                    // A name without leading backslashes is a local queue, looked up by its full
                    // name on the local print server.
                    if (!uncName.StartsWith(@"\\"))
                    {
                        log.DebugFormat(connection, LNTransferAgent.RESOURCES.getFormattedString("2104T", uncName, printer.status));
                        server = new LocalPrintServer();
                        queue = server.GetPrintQueue(uncName);
                    }
                    else
                    {
                        log.DebugFormat(connection, LNTransferAgent.RESOURCES.getFormattedString("2069T", serverName, queueName));
                        server = new PrintServer(@"\\" + serverName, PrintSystemDesiredAccess.EnumerateServer);
                        queue = new PrintQueue(server, queueName, QUEUE_PROPERTY_FILTER);
                    }
                    rc = queue.QueueStatus;
                    lock (lockObject)
                    {
                        // A status forced while the server was asked is kept.
                        if (printer.lastCall == lastCall)
                        {
                            printer.lastCall = DateTime.Now;
                            printer.status = rc;
                        }
                    }
                    TimeSpan duration = DateTime.Now - start;
                    // Queries slower than ten seconds are warned about.
                    if (duration.TotalSeconds > 10)
                    {
                        log.WarnFormat(connection, LNTransferAgent.RESOURCES.getFormattedString("3039W", serverName, queueName, duration.TotalSeconds));
                    }
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat(connection, LNTransferAgent.RESOURCES.getFormattedString("2070T", serverName, queueName, rc.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    log.WarnFormat(connection, LNTransferAgent.RESOURCES.getFormattedString("3022W", serverName, queueName, ex.GetAllMessages()));
                }
                finally
                {
                    if (queue != null) queue.Dispose();
                    if (server != null) server.Dispose();
                }

                return rc;
            }
        }

        public Printer()
        {
        }

        #region PrintDestination Members

        public override void Initialize(String path)
        {
            // uncName is the normalized form of the path and is the cache key used by Status,
            // ForceOffline and ForceOnline.
            uncName = path.Normalize();
            base.Initialize(path);

            if (!uncName.StartsWith(@"\\"))
            {
                // "local" only appears in log messages; Status reaches the local server by
                // uncName.
                serverName = "local";
                queueName = uncName;
            }
            else
            {
                // E.g. \\srv\q gives server "srv" and queue "q"; the count of 2 leaves any further
                // backslashes inside the queue name.
                String[] arr = path.Split(new char[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
                serverName = arr[0];
                queueName = arr[1];
            }
        }

        public override bool IsAvailable()
        {
            PrintQueueStatus queueStatus = this.Status;
            return IsAvailable(queueStatus);
        }

        /// <summary>
        /// Reads only the cache and never queries the print system; returns false before Status has
        /// created an entry.
        /// </summary>
        public override bool WasAvailable()
        {
            bool rc = false;
            lock (lockObject)
            {
                if (printers.ContainsKey(uncName))
                {
                    PrinterCache printer = printers[uncName];
                    rc = IsAvailable(printers[uncName].status);
                }
            }
            return rc;
        }

        /// <summary>
        /// Any one of the Error, NotAvailable, Offline or ServerUnknown flags makes a queue
        /// unavailable; other flags alone, such as paper out, still count as available.
        /// </summary>
        private bool IsAvailable(PrintQueueStatus status)
        {
                bool rc = true;
                if ((status & PrintQueueStatus.Error) == PrintQueueStatus.Error)
                {
                    rc = false;
                }
                else if ((status & PrintQueueStatus.NotAvailable) == PrintQueueStatus.NotAvailable)
                {
                   rc = false;                   
                }
                else if ((status & PrintQueueStatus.Offline) == PrintQueueStatus.Offline)
                {
                    rc = false;
                }
                else if ((status & PrintQueueStatus.ServerUnknown) == PrintQueueStatus.ServerUnknown)
                {
                    rc = false;
                }
 
            return rc;
        }

        /// <summary>
        /// Decides whether Status keeps a cached entry for OFFLINE_WAIT or ONLINE_WAIT minutes.
        /// </summary>
        private bool IsOffline(PrintQueueStatus status)
        {
            return (status & PrintQueueStatus.Offline) == PrintQueueStatus.Offline;

        }
        #endregion
    }
}
