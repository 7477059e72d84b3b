/*
 * Runs one configured backend connection: it reads connection settings from an XML element, builds
 * job queues, and then loops to hand print and file-transfer work to those queues. Start first
 * refreshes the print destination list, checks that the transfer folders exist, and may start a
 * background loop that polls S3 markers. After that it repeats a cycle that fetches print items
 * from the backend, lists download and upload folders, and sleeps for the rest of the polling
 * interval. The dictionary of print destination infos is shared by the main loop, the S3 loops and
 * the availability checker, and every access to it takes a lock on the dictionary itself. Stop
 * ends the loops after their current cycle, and DisposeWhenFinished drains the queues before it
 * disposes the transfer handlers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Dorveren.LN.Transfer.LN;
using Dorveren.LN.Transfer.S3;
using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer
{
    /// <summary>
    /// The lifecycle is: construct (Initialize builds all configuration and queues), call Start,
    /// which runs until Stop is called, then call DisposeWhenFinished. Start is async void, so a
    /// caller cannot await it or observe its completion.
    /// </summary>
    public class ConnectionAgent : IDisposable
    {
        static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(ConnectionAgent));
        /// <summary>
        /// The pattern is anchored and matched against the result of Path.GetExtension, which
        /// includes the leading dot. For example ".EXE" matches because case is ignored, and "vb.*"
        /// matches ".vb", ".vbs" and any other extension that starts with "vb". Upload listing
        /// skips files that match.
        /// </summary>
        static Regex executableFileExtensions = new Regex(
             @"^\.(aspx|bat|cmd|cpl|dll|exe|jar|jsp|msc|msi|php|ps1|scr|vb.*)$",
             RegexOptions.IgnoreCase); // Find files with executable file extension

        private string connectionID;

        /// <summary>
        /// This default of 60 seconds is replaced by the "pollingInterval" attribute in seconds
        /// times 1000. The same value is passed to every printer, upload and download JobQueue when
        /// it is created, so it must be final before InitializeQueues runs.
        /// </summary>
        private int sleepMillis = 60000; // Time to sleep between active processing.
        /// <summary>
        /// Set from the "pollingIntervalS3" attribute in seconds. Unlike sleepMillis, no minimum is
        /// applied to it.
        /// </summary>
        private int sleepMillisS3 = 5000; // Time to sleep between active processing for s3. can be lower than sleepMillis.
        /// <summary>
        /// Initialize sets this to true whenever sleepMillis is at or below
        /// Constants.KEEP_OPEN_THRESHOLD seconds, so the "keepOpen" attribute only counts for
        /// longer intervals.
        /// </summary>
        private bool keepOpen = true; // Keep connection open during sleep.
        /// <summary>
        /// Compared with the seconds elapsed since lastPrinterListUpdate in
        /// UpdateOutdatedPrintDestinationInfosAsync; it only matters when handleAllPrinters is set.
        /// </summary>
        private int updatePrinterListInterval = 300; // Number of seconds between updates of Printer list from backend (if printer list retrieval is supported)

        private IPrintItemRetriever itemRetriever; // Retriever for print items to be printed
        /// <summary>
        /// The main loop and both S3 polling loops check this flag only at the end of a cycle, so a
        /// loop finishes its current pass, including its sleep, before it exits.
        /// </summary>
        private bool stopRequested; // Set to true to end the processing loop for this ConnectionAgent instance
        private XmlNode connectionConfiguration; // As specified in LNTransferService.exe.config
        private bool handleAllPrinters; // (Optional) Must be used with an itemRetriever that supports it.
        /// <summary>
        /// Accessed from the main loop, the S3 loop tasks and the availability task, so every read
        /// or write takes a lock on this dictionary.
        /// </summary>
        private Dictionary<string, PrintDestinationInfo> printDestinationInfos = new Dictionary<string, PrintDestinationInfo>(); // Keys are of form UNC path
        /// <summary>
        /// Because entries are added with the indexer, a later folder with the same Name replaces
        /// an earlier one.
        /// </summary>
        private Dictionary<string, TransferFolder> transferFolders = new Dictionary<string, TransferFolder>(); // Keys are folder names
        /// <summary>
        /// Holds at most one handler per storage type, shared by every transfer folder of that
        /// type. A type whose factory call returned null has no entry.
        /// </summary>
        private Dictionary<CloudStorageType, IFileTransferHandler> fileTransferHandlers = new Dictionary<CloudStorageType, IFileTransferHandler>();
        /// <summary>
        /// Starts as DateTime.MinValue, so the first check in
        /// UpdateOutdatedPrintDestinationInfosAsync always finds the list outdated.
        /// </summary>
        private DateTime lastPrinterListUpdate;
        /// <summary>
        /// Once set by a LibraryUnavailableException, this makes ProcessTransferFoldersAsync return
        /// at once. Only Start clears it again.
        /// </summary>
        private bool fileTransferSupportMissingInLN = false;

        /// <summary>
        /// Guards StartUpdateAvailabilitiesTask so that only one availability sweep is started at a
        /// time. It is cleared in that task's finally block.
        /// </summary>
        private bool updateAvailabilityTaskRunning = false;

        /// <summary>
        /// Filled by InitializeQueues. A print item whose UNC path has no queue of its own goes to
        /// the empty-string queue, which has a single worker.
        /// </summary>
        private Dictionary<string, JobQueue<PrinterJob>> printerQueues = new Dictionary<string, JobQueue<PrinterJob>>(); // Keys are UNC paths. Empty string is default queue for printers without queue.
        /// <summary>
        /// Only fileShare entries get a post-process queue. It is handed to a PrinterJob only when
        /// the item printer implements IPostProcessor.
        /// </summary>
        private Dictionary<string, JobQueue<PostProcessJob>> postProcessQueues = new Dictionary<string, JobQueue<PostProcessJob>>(); // Keys are UNC paths for fileshares that need postprocessing.
        private JobQueue<UploadJob> uploadQueue;
        private JobQueue<DownloadJob> downloadQueue;

        /// <summary>
        /// Taken from LNMessageHandlerCache for this connection's configuration. Its BackendInfo
        /// decides the S3 polling mode and whether an archive folder is checked remotely.
        /// </summary>
        private LNMessageHandler messageHandler;
        public ConnectionAgent(string connectionID, XmlNode connectionConfiguration)
        {
            this.connectionID = connectionID;

            log.DebugFormat(connectionID, "Creating ConnectionAgent for connection ID '{0}'", connectionID);

            // Initialize runs before messageHandler is assigned, so nothing that Initialize calls
            // may use messageHandler.
            Initialize(connectionID, connectionConfiguration);

            messageHandler = LNMessageHandlerCache.Get(connectionConfiguration);
        }

        //Enabled reflects whether some setting requires to start this agent (printer, downloadfolder, uploadfolder)
        public bool Enabled { get; private set; }

        /// <summary>
        /// Sets up the print destinations and the transfer folders once, picks at most one S3
        /// polling loop, and then runs the main polling cycle until stopRequested is true. Nothing
        /// happens when itemRetriever is null, which is the case when the connection is not
        /// enabled.
        /// </summary>
        public async void Start()
        {
            log.DebugFormat(connectionID, "Starting ConnectionAgent for connection ID '{0}'", connectionID);

            if (itemRetriever != null)  // Can not really occur, because LNTransferService.Run() checks this, but is here for algorithm completeness
            {
                // With allPrinters set, the backend's full list of print destinations is loaded
                // before the configured entries are merged in.
                if (handleAllPrinters)
                {
                    try
                    {
                        await UpdateAllPrintDestinationInfosAsync();
                    }
                    catch (Exception ex)
                    {
                        log.Fatal(connectionID, "Stopping ConnectionAgent due to unexpected error", ex);
                        // Stop only sets the flag, so execution continues with the steps below,
                        // and the main loop runs one cycle before its exit check.
                        Stop();
                    }
                }

                // Runs after the full-list load so that the enabled flags of configured printers
                // and file shares override the entries created from the backend list.
                UpdateConfiguredPrintDestinationInfos();

                // Clears the guard before the first availability sweep, so that a flag left set
                // from an earlier run cannot block it.
                updateAvailabilityTaskRunning = false;
                StartUpdateAvailabilitiesTask();

                // Resetting here is the only way that folder transfers resume after the file
                // transfer library was reported missing.
                fileTransferSupportMissingInLN = false;

                // Must finish before the first ProcessTransferFoldersAsync, because that method
                // only processes folders that are still enabled after this check.
                await SanityCheckTransferFoldersAsync();
                bool pollS3ForPrinter = messageHandler.BackendInfo.PollS3ForPrinter;
                bool pollS3ForPrintItem = messageHandler.BackendInfo.PollS3ForPrintItem;
                try
                {
                    // The per-connection flag file contains "true" when either S3 polling mode is
                    // on and "false" otherwise. A write failure is only logged.
                    String line = pollS3ForPrinter || pollS3ForPrintItem ? "true" : "false";
                    File.WriteAllText(@"C:\ProgramData\Dorveren\LN Transfer\S3_Polling_" + connectionID, line);
                }
                catch (Exception ex)
                {
                    log.Error(connectionID, "Cannot store the s3 polling information: " + ex.Message);
                }
                
                // Only one S3 loop is started. When both flags are set, polling for print items
                // takes priority over polling for printers. The returned task is not awaited; it
                // runs next to the main loop.
                if (pollS3ForPrintItem)
                {
                    PollS3ForPrintItems();
                }
                else if (pollS3ForPrinter)
                {
                    PollS3ForPrinters();
                }

                // Each cycle fetches print items (unless S3 polling is used), processes transfer
                // folders, waits for both, and then sleeps for what is left of sleepMillis.
                do
                {
                    try
                    {
                        // Log start-of-polling-cycle timestamp
                        DateTime start = DateTime.Now;

                        // Start printer processing
                        // If we are polling S3, we do not need to check for printers here.
                        Task t1 = null;
                        // In either S3 mode the S3 loop is the only path that enqueues print jobs,
                        // so the backend is not asked for print items here.
                        if (!pollS3ForPrinter && !pollS3ForPrintItem)
                        {
                            t1 = ProcessItemsAsync();
                        }

                        // Start folder processing
                        Task t2 = ProcessTransferFoldersAsync();

                        // Start availability updater
                        List<Task> tasks = new List<Task>();
                        if (t1 != null)
                        {
                            tasks.Add(t1);
                        }
                        if (t2 != null)
                        { 
                            tasks.Add(t2);
                        }

                        // Started on every cycle but skipped while an earlier sweep still runs.
                        // The task is not awaited, so slow availability checks do not delay the
                        // cycle.
                        StartUpdateAvailabilitiesTask();

                        // Wait for all running tasks
                        await Task.WhenAll(tasks);

                        // Sleep unless beyond max processing time
                        TimeSpan elapsed = DateTime.Now - start;
                        // The elapsed time includes the waiting for downloads in
                        // ProcessTransferFoldersAsync, so a long throttle wait shortens or removes
                        // the sleep.
                        await SleepAsync(elapsed);
                    }
                    catch (Exception ex)
                    {
                        log.Fatal(connectionID, string.Format("Unexpected error in main loop of ConnectionAgent (ID = '{0}')", connectionID), ex);
                        // After an unexpected error the loop thread blocks for 60 seconds before
                        // the next cycle, which keeps a repeating failure from running in a tight
                        // loop.
                        Task.Delay(60000).Wait();
                    }
                }
                while (!stopRequested);
            }
        }

        /// <summary>
        /// Restores padding and the standard Base64 alphabet, then decodes the bytes as UTF-8. For
        /// example, a 6-character input has 6 % 4 = 2, so 4 - 2 = 2 "=" signs are added. An input
        /// of length 8 gets none. Any decode failure returns null.
        /// </summary>
        private string urlSafeBase64Decode(string txt)
        {
            try
            {
                // Fix padding bytes
                int value = txt.Length % 4;
                int numberOfPaddingBytes = value == 0 ? 0 : (4 - value);
                for (int i = 0; i < numberOfPaddingBytes; i++)
                {
                    txt += "=";
                }
                // Fix url-safe bit
                txt = txt.Replace('-', '+');
                txt = txt.Replace('_', '/');
                // Processing
                byte[] raw = Convert.FromBase64String(txt);
                txt = Encoding.UTF8.GetString(raw);
                return txt;
            }
            catch (Exception)
            {
                // Callers treat null as a name they cannot map to a printer and skip it.
                log.DebugFormat(connectionID, "Cannot urlSafeBase64Decode '{0}'", txt);
                return null;
            }

        }
        /// <summary>
        /// This thread checks if there are new requests for printer objects
        /// </summary>
        /// <returns></returns>
        private bool CheckS3ForPrinters()
        {
            // Lists the marker objects under "printers" in the TempData bucket. Each object name
            // is the url-safe Base64 form of a printer UNC path. The call blocks on .Result
            // because this method runs inside the S3 polling task.
            List<string> bs = AWSS3Helper.DoGetFilesForDownloadAsync(messageHandler, "printers", AWSS3Helper.BucketType.TempData).Result;

            if (bs.Count > 0)
            {
                // Every print destination's request flag is cleared first. After this pass, only
                // the printers named by a marker are picked up by ProcessItemsAsync. When there
                // are no markers the flags are left as they are.
                foreach (var pdi in printDestinationInfos.Values)
                { 
                    pdi.RequestPrintItems = false;
                }

                bool result = false;
                foreach (String printer in bs)
                {
                    bool shouldBeRemoved = false;
                    String printerGuid = printer;
                    String printerPath = urlSafeBase64Decode(printerGuid);
                    if (printerPath != null)
                    {
                        if (printDestinationInfos.ContainsKey(printerPath))
                        {
                            // A marker for a printer that is unknown or not available is neither
                            // flagged nor deleted. It stays in S3 and is evaluated again on the
                            // next poll.
                            if (printDestinationInfos[printerPath].MayBeAvailable())
                            {
                                log.DebugFormat(connectionID, "There are print items for printer '{0}'", printerPath);
                                shouldBeRemoved = true;
                                result = true;
                                printDestinationInfos[printerPath].RequestPrintItems = true;
                            }
                            else
                            {
                                log.DebugFormat(connectionID, "There are print items for printer '{0}' but printer is not available", printerPath);
                            }
                        }
                        else
                        {
                            log.DebugFormat(connectionID, "There are print items for printer '{0}' but printer is not handled by this LTS", printerPath);
                        }

                        // Markers are deleted only for printers that were flagged. A failed delete
                        // is only logged, so the same marker can flag the printer again on the
                        // next poll.
                        if (shouldBeRemoved && !AWSS3Helper.DoDeleteDownloadedObjectAsync(messageHandler, "printers", printer, AWSS3Helper.BucketType.TempData).Result)
                        {
                            log.DebugFormat(connectionID, "Cannot delete file '{0}' from S3", printer);
                        }
                    }
                }

                // True when at least one known, available printer was flagged. PollS3ForPrinters
                // then runs ProcessItemsAsync.
                return result;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Check if there are new print items if we are polling S3 for this printer.
        /// </summary>
        private void CheckS3ForPrintItems()
        {
            // In this mode each "folder" under "printers" is named by the url-safe Base64 form of
            // a printer UNC path, and each object inside it is one print item.
            List<string> bs = AWSS3Helper.DoGetFoldersForDownloadAsync(messageHandler, "printers", AWSS3Helper.BucketType.TempData).Result;

            if (bs.Count > 0)
            {
                // We want to make it available for processing asap, so we update all print destination infos straight away.
                UpdateOutdatedPrintDestinationInfosAsync().Wait();

                foreach (var folder in bs)
                {
                    var printerFolder = folder;
                    // S3 folder keys end with "/", for example "abc/" becomes "abc", and the slash
                    // must go before Base64 decoding.
                    if (folder.EndsWith("/")) {
                        printerFolder = folder.Substring(0,folder.Length-1);
                    }
                    String printerPath = urlSafeBase64Decode(printerFolder);
                    if (printerPath != null)
                    {
                        if (printDestinationInfos.ContainsKey(printerPath))
                        {
                            if (printDestinationInfos[printerPath].MayBeAvailable())
                            {
                                log.DebugFormat(connectionID, "There are print items for printer '{0}'", printerPath);
                                // Files are listed per printer only when the printer is known and
                                // may be available. Items for other printers stay in S3.
                                var filesInBucket = AWSS3Helper.DoGetFilesForDownloadAsync(messageHandler, "printers/" + printerFolder, AWSS3Helper.BucketType.TempData).Result;
                                if (filesInBucket.Count > 0)
                                {
                                    List<PrintItem> printitems = new List<PrintItem>();
                                    foreach (var fib in filesInBucket)
                                    {
                                        var item = new PrintItem();
                                        item.Status = ItemStatus.New;
                                        item.ID = new PrintItemID("s3://printers/" + printerFolder + "/" + fib);
                                        item.Printer = printDestinationInfos[printerPath].PrintDestination;
                                        printitems.Add(item);
                                    }
                                    // CompareItemsByID cannot parse these IDs as LNItemID, so in
                                    // practice this is an ordering by the ID strings.
                                    printitems.Sort(CompareItemsByID);

                                    foreach (var printItem in printitems)
                                    {
                                        // One item printer is fetched from the shared pool for
                                        // each item, based on the item's destination and this
                                        // connection's configuration.
                                        IPrintItemPrinter itemPrinter = PrintItemPrinterPool.Instance.GetItemPrinter(connectionID, printItem.Printer, connectionConfiguration);

                                        // Get PostProcess queue when printItem implements appropriate interface
                                        JobQueue<PostProcessJob> postProcessQueue = null;
                                        // A post-process queue exists only for configured
                                        // fileShare paths. For every other destination
                                        // postProcessQueue stays null.
                                        if (itemPrinter is IPostProcessor<PrintItem>)
                                        {
                                            postProcessQueues.TryGetValue(printItem.Printer.UNCPath, out postProcessQueue);
                                        }

                                        PrinterJob printerJob = new PrinterJob(connectionID, printItem.ID.ID, itemRetriever, itemPrinter, postProcessQueue);
                                        log.Debug(connectionID, "adding|printer-queue|" + printerJob.Name);
                                        // Same queue choice as in ProcessItemsAsync: the
                                        // destination's own queue if configured, otherwise the
                                        // single-worker default queue.
                                        if (printerQueues.ContainsKey(printItem.Printer.UNCPath))
                                        {
                                            printerQueues[printItem.Printer.UNCPath].Push(printerJob);
                                        }
                                        else
                                        {
                                            printerQueues[string.Empty].Push(printerJob);
                                        }

                                    }
                                }
                            }
                            else
                            {
                                log.DebugFormat(connectionID, "There are print items for printer '{0}' but printer is not available", printerPath);
                            }
                        }
                        else
                        {
                            log.DebugFormat(connectionID, "There are print items for printer '{0}' but printer is not handled by this LTS", printerPath);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs on a thread-pool task until stopRequested: each pass reads the S3 markers and runs
        /// ProcessItemsAsync only when some printer was flagged. Errors are logged and followed by
        /// a 60-second blocking pause.
        /// </summary>
        private Task PollS3ForPrinters()
        {
            // Start item processing in a new task
            Task myTask = Task.Run(async () =>
            {
                do
                {
                    try
                    {
                        // Log start-of-polling-cycle timestamp
                        DateTime start = DateTime.Now;

                        if (CheckS3ForPrinters())
                        {
                            // Start printer processing
                            // For now, we only poll on S3 when it's a direct request to Print Items from WLE.
                            Task t1 = ProcessItemsAsync();

                            // Wait for all running tasks
                            if (t1 != null)
                            {
                                await t1;
                            }
                        }

                        // Sleep unless beyond max processing time
                        TimeSpan elapsed = DateTime.Now - start;
                        // With the default 5000 ms and a pass that took 1200 ms, the loop waits
                        // 3800 ms. A pass longer than the interval starts the next pass at once.
                        if (elapsed.TotalMilliseconds < sleepMillisS3)
                        {
                            await Task.Delay((int)(sleepMillisS3 - elapsed.TotalMilliseconds));
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Fatal(connectionID, string.Format("Unexpected error in poll S3 loop of ConnectionAgent (ID = '{0}')", connectionID), ex);
                        Task.Delay(60000).Wait();
                    }
                }
                while (!stopRequested);

                return;
            });

            return myTask;
        }

        /// <summary>
        /// Like PollS3ForPrinters, but each pass builds and enqueues printer jobs itself through
        /// CheckS3ForPrintItems, without asking the backend for print items.
        /// </summary>
        private Task PollS3ForPrintItems()
        {
            // Start item processing in a new task
            Task myTask = Task.Run(async () =>
            {
                do
                {
                    try
                    {
                        // Log start-of-polling-cycle timestamp
                        DateTime start = DateTime.Now;

                        CheckS3ForPrintItems();

                        // Sleep unless beyond max processing time
                        TimeSpan elapsed = DateTime.Now - start;
                        if (elapsed.TotalMilliseconds < sleepMillisS3)
                        {
                            await Task.Delay((int)(sleepMillisS3 - elapsed.TotalMilliseconds));
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Fatal(connectionID, string.Format("Unexpected error in poll S3 loop of ConnectionAgent (ID = '{0}')", connectionID), ex);
                        Task.Delay(60000).Wait();
                    }
                }
                while (!stopRequested);

                return;
            });

            return myTask;
        }

        /// <summary>
        /// Only sets the flag. Running loops exit after their current cycle, and the queues keep
        /// running until DisposeWhenFinished stops them.
        /// </summary>
        public void Stop()
        {
            log.DebugFormat(connectionID, "Stopping ConnectionAgent for connection ID '{0}'", connectionID);

            stopRequested = true;
        }

        /// <summary>
        /// Asks every queue to stop after its current job, blocks until all of them have stopped,
        /// and only then disposes the transfer handlers that running jobs may still be using. It
        /// relies on InitializeQueues having created the upload and download queues.
        /// </summary>
        public void DisposeWhenFinished()
        {
            // Stop all queues at the end of their current jobs
            List<Task> tasks = new List<Task>();
            tasks.Add(uploadQueue.StopProcessingAsync());
            tasks.Add(downloadQueue.StopProcessingAsync());
            foreach (JobQueue<PrinterJob> queue in printerQueues.Values)
            {
                tasks.Add(queue.StopProcessingAsync());
            }
            foreach (JobQueue<PostProcessJob> queue in postProcessQueues.Values)
            {
                tasks.Add(queue.StopProcessingAsync());
            }
            Task.WaitAll(tasks.ToArray());
            Dispose();
        }

        /// <summary>
        /// Reads all connection attributes, then builds the transfer folders, the transfer handlers
        /// and the queues in that order. Missing or invalid attributes leave the field defaults in
        /// place.
        /// </summary>
        private void Initialize(string connectionID, XmlNode connectionConfig)
        {
            log.DebugFormat(connectionID, "Initializing ConnectionAgent for connection ID '{0}'", connectionID);

            connectionConfiguration = connectionConfig;

            // Reflect whether agent has to be started
            string enabled = ((XmlElement)connectionConfig).GetAttribute("enabled");
            // GetAttribute returns an empty string when the attribute is absent, so the connection
            // is enabled unless the attribute is "false" in any letter case.
            Enabled = !bool.FalseString.Equals(enabled, StringComparison.OrdinalIgnoreCase);

            if (Enabled)
            {
                // When the connection is disabled itemRetriever stays null, so Start does nothing.
                itemRetriever = PrintItemRetrieverFactory.Instance.CreateItemRetriever(connectionID, connectionConfig);
            }

            string allPrinters = ((XmlElement)connectionConfig).GetAttribute("allPrinters");
            handleAllPrinters = bool.TrueString.Equals(allPrinters, StringComparison.OrdinalIgnoreCase);

            string periodS3 = ((XmlElement)connectionConfig).GetAttribute("pollingIntervalS3");
            if (!String.IsNullOrEmpty(periodS3))
            {
                    try
                    {
                        int i = Int32.Parse(periodS3);
                        // The value is in seconds, so "3" gives 3000 ms. A value that does not
                        // parse is logged and the 5000 ms default stays.
                        sleepMillisS3 = i*1000;
                    }
                    catch (Exception ex)
                    {
                        log.Warn(connectionID, "Unable to parse 'pollingIntervalS3' value", ex);
                    }
            }
            string period = ((XmlElement) connectionConfig).GetAttribute("pollingInterval");
            if (!String.IsNullOrEmpty(period))
            {
                try
                {
                    int i = Int32.Parse(period);
                    int min = GetMinimumPollingInterval(connectionConfig);

                    // Values below the minimum are raised, not rejected. For example "2" with a
                    // minimum of 5 gives 5 * 1000 = 5000 ms.
                    if (i < min)
                    {
                        log.WarnFormat(connectionID, "Configured 'PollingInterval' for connection ID '{0}' is shorter than allowed ({1} seconds)", connectionID, min);
                        i = min;
                    }

                    sleepMillis = i * 1000;
                }
                catch (Exception ex)
                {
                    log.Warn(connectionID, "Unable to parse 'pollingInterval' value", ex);
                }
            }

            string keepOpenString = ((XmlElement)connectionConfig).GetAttribute("keepOpen");
            // Short intervals always keep the backend connection open. Above the threshold it
            // stays open only when "keepOpen" is "true".
            if (sleepMillis <= Constants.KEEP_OPEN_THRESHOLD * 1000)
            {
                keepOpen = true;
            }
            else
            {
                keepOpen = bool.TrueString.Equals(keepOpenString, StringComparison.OrdinalIgnoreCase);
            }

            // The order matters: the handlers are created for the storage types of the folders,
            // and the queues take sleepMillis, which is already final here.
            InitializeTransferFolders();
            InitializeTransferHandlers();
            InitializeQueues();

            if (Enabled)
            {
                // Only an enabled connection can be turned off for having nothing to do. A
                // disabled connection is never turned on here.
                AdjustEnablement(); // adjusts Enabled if nothing is configured/enabled on Printers or FileShares
            }
            else
            {
                log.DebugFormat(connectionID, "Connection with ID '{0}' has not been enabled", connectionID);
            }

            log.DebugFormat(connectionID, "Initialization for connection ID '{0}' completed", connectionID);
        }

        /// <summary>
        /// Fetch minimum polling interval from potential secondary (user/password) connection
        /// </summary>
        /// <param name="connectionConfig"></param>
        /// <returns></returns>
        private int GetMinimumPollingInterval(XmlNode connectionConfig)
        {
            // Used when the connection parameters cannot be built or the minimum cannot be
            // computed from them.
            const int EWB_DEFAULT_MIN_POLLING_INTERVAL = 5; // 5 seconds

            int min = EWB_DEFAULT_MIN_POLLING_INTERVAL;
            try
            {
                // Any exception from building the parameters or computing the minimum leaves the
                // 5-second default, so a bad configuration never stops Initialize here.
                LNConnectionParameters lncp = new LNConnectionParameters(connectionConfig);
                //For ionapi, we need to set a lower value then the session expiration.
                min = Constants.MinimumPollingInterval(lncp.IonapiJson);
            }
            catch
            {
                // Do nothing - proceed with default MinimumPolliingInterval
            }

            return min;
        }

        /// <summary>
        /// Turns Enabled off when there is no allPrinters flag, no usable transfer folder, and no
        /// printer or fileShare element that is enabled.
        /// </summary>
        private void AdjustEnablement()
        {
            if (handleAllPrinters || (transferFolders.Count > 0))
            {
                return; // No adjustment when there is at least one configured folder (without configured printers or fileshares)
            }

            var leafNodes = connectionConfiguration.SelectNodes("./printer | ./fileShare").OfType<XmlElement>();
            foreach (XmlElement leafNode in leafNodes)
            {
                string enabledAttrib = leafNode.GetAttribute("enabled");
                // An element without an "enabled" attribute counts as enabled, so a single plain
                // printer or fileShare element keeps the agent enabled.
                if (!bool.FalseString.Equals(enabledAttrib, StringComparison.InvariantCultureIgnoreCase))
                {
                    return; // No adjustment when there is at least one configured printer without printer queue or fileshare
                }
            }

            log.DebugFormat(connectionID, "ConnectionAgent '{0}' has nothing to do", connectionID);
            Enabled = false;
        }

        /// <summary>
        /// Builds the transfer folders from the downloadFolder and uploadFolder elements. Disabled
        /// folders are dropped silently, while enabled folders with incomplete configuration are
        /// dropped with an error.
        /// </summary>
        private void InitializeTransferFolders()
        {
            transferFolders.Clear();
            var folderNodes = connectionConfiguration.SelectNodes("./downloadFolder | ./uploadFolder").OfType<XmlElement>();
            foreach (var folderNode in folderNodes)
            {
                TransferFolder transferFolder = null;
                if (folderNode.Name.Equals("downloadFolder"))
                {
                    transferFolder = new DownloadFolder(folderNode);
                }
                else if (folderNode.Name.Equals("uploadFolder"))
                {
                    transferFolder = new UploadFolder(folderNode);
                }

                // The XPath selects only these two element names, so transferFolder is always set
                // here.
                if (transferFolder.IsEnabled && transferFolder.ConfigurationComplete())
                {
                    transferFolders[transferFolder.Name] = transferFolder;
                }
                else if (transferFolder.IsEnabled)
                {
                    log.ErrorFormat(connectionID, "Initialize: Skipping {0} '{1}' due to incomplete configuration", transferFolder.GetType().Name, transferFolder.Name);
                }
            }
        }

        /// <summary>
        /// Creates one handler per storage type in use. When the factory returns null no entry is
        /// stored, and later lookups for that type throw KeyNotFoundException.
        /// </summary>
        private void InitializeTransferHandlers()
        {
            foreach (TransferFolder transferFolder in transferFolders.Values)
            {
                CloudStorageType storageType = transferFolder.StorageType;
                if (!(fileTransferHandlers.ContainsKey(storageType)))
                {
                    IFileTransferHandler fileTransferHandler = FileTransferHandlerFactory.Instance.CreateHandler(connectionID, storageType, connectionConfiguration);
                    if (fileTransferHandler != null)
                    {
                        fileTransferHandlers[storageType] = fileTransferHandler;
                    }
                }
            }
        }

        /// <summary>
        /// Creates one download queue and one upload queue, a printer queue for every configured
        /// printer and fileShare path, a post-process queue for every fileShare path, and the
        /// default queue with the empty-string key.
        /// </summary>
        private void InitializeQueues()
        {
            // Worker counts come from appSettings and are clamped: downloads and uploads between 1
            // and 50, printers and file shares between 1 and 10, each with 5 as the default.
            int numDownloadWorkers = ReadAppConfigIntProperty("downloadWorkers", 5, 1, 50);
            int numUploadWorkers = ReadAppConfigIntProperty("uploadWorkers", 5, 1, 50);
            int numWorkersPerPrinter = ReadAppConfigIntProperty("workersPerPrinter", 5, 1, 10);
            int numWorkersPerFileshare = ReadAppConfigIntProperty("workersPerFileshare", 5, 1, 10);

            downloadQueue = new JobQueue<DownloadJob>(connectionID, sleepMillis, numDownloadWorkers, "");
            uploadQueue = new JobQueue<UploadJob>(connectionID, sleepMillis, numUploadWorkers, "");

            printerQueues.Clear();
            postProcessQueues.Clear();

            var printerNodes = connectionConfiguration.SelectNodes("./printer").OfType<XmlElement>();
            foreach (var printerNode in printerNodes)
            {
                string uncPath = printerNode.GetAttribute("path");
                // Dictionary.Add throws on a duplicate key, so each configured printer and
                // fileShare path must be unique and must not be empty, because the empty key is
                // added for the default queue below.
                printerQueues.Add(uncPath, new JobQueue<PrinterJob>(connectionID, sleepMillis, numWorkersPerPrinter, uncPath));
            }

            var fileshareNodes = connectionConfiguration.SelectNodes("./fileShare").OfType<XmlElement>();
            foreach (var fileshareNode in fileshareNodes)
            {
                string uncPath = fileshareNode.GetAttribute("path");
                printerQueues.Add(uncPath, new JobQueue<PrinterJob>(connectionID, sleepMillis, numWorkersPerFileshare, uncPath));
                // Post-process queues are created with a sleep of 0, unlike the printer queues,
                // which use sleepMillis.
                postProcessQueues.Add(uncPath, new JobQueue<PostProcessJob>(connectionID, 0, numWorkersPerFileshare, uncPath));
            }

            // The default queue has one worker, so print items for unconfigured destinations are
            // handled one at a time.
            printerQueues.Add(string.Empty, new JobQueue<PrinterJob>(connectionID, sleepMillis, 1, "")); // The default queue
        }

        /// <summary>
        /// Returns the default when the key is missing or not an integer, because TryParse fails on
        /// null. Out-of-range values are clamped: "0" for downloadWorkers gives 1 and "80" gives
        /// 50.
        /// </summary>
        private int ReadAppConfigIntProperty(string name, int defaultValue, int minValue, int maxValue)
        {
            int value;
            if (!int.TryParse(ConfigurationManager.AppSettings[name], out value))
            {
                log.WarnFormat(connectionID, "Ignoring invalid value for key '{0}' in AppConfig", name);
                return defaultValue;
            }
            if (value < minValue)
            {
                log.WarnFormat(connectionID, "Ignoring too low value for key '{0}' in AppConfig", name);
                return minValue;
            }
            if (value > maxValue)
            {
                log.WarnFormat(connectionID, "Ignoring too high value for key '{0}' in AppConfig", name);
                return maxValue;
            }

            return value;
        }

        private bool IsTaskRunning(Task task)
        {
            return (task != null) && (!task.IsCanceled) && (!task.IsCompleted) && (!task.IsFaulted);
        }

        /// <summary>
        /// Refreshes the printer list if it is due, collects the destinations that may receive
        /// items, asks the backend for their items, and pushes one PrinterJob per item onto the
        /// matching queue.
        /// </summary>
        private async Task ProcessItemsAsync()
        {
            // First, update printer info
            await UpdateOutdatedPrintDestinationInfosAsync();

            // Get available print destinations
            List<PrintDestination> availablePrintDestinations = new List<PrintDestination>();

            lock (printDestinationInfos)
            {
                foreach (PrintDestinationInfo info in printDestinationInfos.Values)
                {
                    // All three conditions must hold. In the S3 printer mode, RequestPrintItems is
                    // set only for printers that CheckS3ForPrinters flagged.
                    if (info.IsEnabled && info.RequestPrintItems && info.MayBeAvailable())
                    {
                        availablePrintDestinations.Add(info.PrintDestination);
                    }
                }
            }

            if (availablePrintDestinations.Count > 0)
            {
                // The backend call is made outside the lock, working on the copied list, so other
                // tasks are not blocked while it runs.
                List<PrintItem> printItems = await itemRetriever.GetAvailablePrintItemsAsync(availablePrintDestinations);

                // Items are enqueued in creation order so that, within one queue, older items are
                // pushed first.
                printItems.Sort(CompareItemsByID);

                foreach (var printItem in printItems)
                {
                    IPrintItemPrinter itemPrinter = PrintItemPrinterPool.Instance.GetItemPrinter(connectionID, printItem.Printer, connectionConfiguration);

                    // Get PostProcess queue when printItem implements appropriate interface
                    JobQueue<PostProcessJob> postProcessQueue = null;
                    if (itemPrinter is IPostProcessor<PrintItem>)
                    {
                        postProcessQueues.TryGetValue(printItem.Printer.UNCPath, out postProcessQueue);
                    }

                    PrinterJob printerJob = new PrinterJob(connectionID, printItem.ID.ID, itemRetriever, itemPrinter, postProcessQueue);
                    log.Debug(connectionID, "adding|printer-queue|" + printerJob.Name);

                    // Destinations without a configured queue share the single-worker default
                    // queue.
                    if (printerQueues.ContainsKey(printItem.Printer.UNCPath))
                    {
                        printerQueues[printItem.Printer.UNCPath].Push(printerJob);
                    }
                    else
                    {
                        printerQueues[string.Empty].Push(printerJob);
                    }
                }
            }
        }

        /// <summary>
        /// Orders items by the creation date of their LNItemID and then by sequence. If either ID
        /// cannot be parsed, the whole comparison falls back to comparing the ID strings.
        /// </summary>
        private int CompareItemsByID(PrintItem x, PrintItem y)
        {
            try
            {
                LNItemID xn = new LNItemID(x.ID);
                LNItemID yn = new LNItemID(y.ID);

                if (xn.creationdate == yn.creationdate)
                {
                    return xn.sequence.CompareTo(yn.sequence);
                }
                else
                {
                    return xn.creationdate.CompareTo(yn.creationdate);
                }
            }
            catch
            {
                // Can not invert LNItemID object from string value of PrintItemID object. Comparing these strings instead.
            }

            return x.ID.ID.CompareTo(y.ID.ID);
        }

        /// <summary>
        /// Sleeps for what is left of sleepMillis after the cycle. For example, 60000 ms with 12500
        /// ms used gives 47500 ms. When the cycle took longer than the interval, it returns at
        /// once.
        /// </summary>
        private async Task SleepAsync(TimeSpan elapsed)
        {
            int millisUsed = (int)elapsed.TotalMilliseconds;
            int millisToSleep = sleepMillis - millisUsed;
            // When no sleep is needed, the backend connection is not closed either.
            if (millisToSleep < 0)
            {
                // Do nothing - start next cycle
                return;
            }

            // Close connection to backend, but keep printer instances to allow for their (local) re-use
            if (!keepOpen)
            {
                // With keepOpen off, the backend connection is released for the length of the
                // sleep and restored right after it, before the next cycle uses the retriever.
                itemRetriever.AgentInactive();
            }

            log.DebugFormat(connectionID, "Starting to sleep for {0} ms", millisToSleep);
            await Task.Delay(millisToSleep);

            if (!keepOpen)
            {
                itemRetriever.AgentActive();
            }
        }

        /// <summary>
        /// Adds an info entry for each destination the backend reports and removes every entry that
        /// the backend no longer reports, including configured ones.
        /// UpdateConfiguredPrintDestinationInfos must therefore run afterwards to restore them.
        /// </summary>
        private async Task UpdateAllPrintDestinationInfosAsync()
        {
            List<PrintDestination> availablePrintDestinations = await itemRetriever.GetAvailablePrintDestinationsAsync();
            lastPrinterListUpdate = DateTime.Now; // Do this after availablePrintDestinations has returned! This ensures there is one minimal 'refresh-interval' after the previous update.

            List<string> printerUNCs = new List<string>(availablePrintDestinations.Count);
            lock (printDestinationInfos)
            {
                foreach (PrintDestination printerDest in availablePrintDestinations)
                {
                    string uncPath = printerDest.UNCPath;
                    printerUNCs.Add(uncPath);
                    if (!printDestinationInfos.ContainsKey(uncPath))
                    {
                        // Existing entries are kept as they are, so their enabled and request
                        // flags survive a refresh. The second argument is the slot that
                        // UpdateConfiguredPrintDestinationInfos fills with the enabled flag.
                        printDestinationInfos.Add(uncPath, new PrintDestinationInfo(printerDest, handleAllPrinters));
                    }
                }

                // Remove backend printer/fileshares that are no longer available
                List<string> toRemove = new List<string>();
                // Keys are collected first and removed in a second loop, because removing from a
                // Dictionary while enumerating its keys throws.
                foreach (string infoPrinter in printDestinationInfos.Keys)
                {
                    if (!printerUNCs.Contains(infoPrinter))
                    {
                        toRemove.Add(infoPrinter);
                    }
                }
                foreach (string printerNotAvailable in toRemove)
                {
                    printDestinationInfos.Remove(printerNotAvailable);
                }
            }
        }

        /// <summary>
        /// Adds the configured printer and fileShare entries that have a path attribute, or updates
        /// the enabled flag of entries that already exist. Their destinations are taken from
        /// PrintDestinationCache.
        /// </summary>
        private void UpdateConfiguredPrintDestinationInfos()
        {
            // Update with configured printers
            var printerNodes = connectionConfiguration.SelectNodes("./printer[@path] | ./fileShare[@path]");
            lock (printDestinationInfos)
            {
                foreach (XmlNode printerNode in printerNodes)
                {
                    string enabledAttrib = ((XmlElement)printerNode).GetAttribute("enabled");
                    // GetAttribute returns an empty string, not null, for a missing attribute, so
                    // an entry is enabled unless its attribute is "false" in any letter case.
                    bool enabled = (enabledAttrib == null) || !enabledAttrib.Equals(bool.FalseString, StringComparison.InvariantCultureIgnoreCase);
                    string uncPath = ((XmlElement)printerNode).GetAttribute("path");
                    bool isPrinter = printerNode.Name.Equals("printer");
                    if (!printDestinationInfos.ContainsKey(uncPath))
                    {
                        printDestinationInfos.Add(uncPath, new PrintDestinationInfo(PrintDestinationCache.Instance.GetPrintDestination(connectionID, uncPath, isPrinter), enabled));
                    }
                    else
                    {
                        printDestinationInfos[uncPath].IsEnabled = enabled;
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes only with allPrinters set and only when more than updatePrinterListInterval
        /// seconds have passed. With 300 s, a check at 301 s refreshes and a check at 299 s does
        /// not.
        /// </summary>
        private async Task UpdateOutdatedPrintDestinationInfosAsync()
        {
            if (handleAllPrinters)
            {
                double secondsSinceUpdate = (DateTime.Now - lastPrinterListUpdate).TotalSeconds;
                if (secondsSinceUpdate > updatePrinterListInterval)
                {
                    log.Debug(connectionID, "Start periodical update of available print destinations from the backend");

                    await UpdateAllPrintDestinationInfosAsync();
                    // Must follow the full update, which may have removed configured entries that
                    // the backend did not report.
                    UpdateConfiguredPrintDestinationInfos();

                    log.Debug(connectionID, "End periodical update of available print destinations from the backend");
                }
            }
        }

        /// <summary>
        /// Starts a background sweep that calls IsAvailable on every enabled destination and only
        /// logs the results. It returns the task, or null when a sweep is already running.
        /// </summary>
        private Task StartUpdateAvailabilitiesTask()
        {
            if (!updateAvailabilityTaskRunning)
            {
                updateAvailabilityTaskRunning = true;
                return Task.Run(() =>
                {
                    try
                    {
                        PrintDestinationInfo[] infos = null;

                        // The values are copied under the lock so that the availability checks run
                        // without holding it, and other tasks can change the dictionary in the
                        // meantime.
                        lock (printDestinationInfos)
                        {
                            infos = new PrintDestinationInfo[printDestinationInfos.Count];
                            printDestinationInfos.Values.CopyTo(infos, 0);
                        }

                        foreach (PrintDestinationInfo info in infos)
                        {
                            if (info.IsEnabled)
                            {
                                log.DebugFormat(connectionID, "Checking availability of {0} {1}", info.PrintDestination.GetType().Name, info.PrintDestination.UNCPath);
                                if (info.PrintDestination.IsAvailable())
                                {
                                    log.DebugFormat(connectionID, "{0} {1} is available", info.PrintDestination.GetType().Name, info.PrintDestination.UNCPath);
                                }
                                else
                                {
                                    log.WarnFormat(connectionID, "{0} {1} is not available", info.PrintDestination.GetType().Name, info.PrintDestination.UNCPath);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Next interval will retry again
                    }
                    finally
                    {
                        // Cleared even after an error, so that the next cycle can start a new
                        // sweep.
                        updateAvailabilityTaskRunning = false;
                    }
                });
            }
            return null;
        }

        /// <summary>
        /// Disables each enabled folder whose source, target or archive location is missing and
        /// cannot be created. Disabled folders are skipped by ProcessTransferFoldersAsync.
        /// </summary>
        private async Task SanityCheckTransferFoldersAsync()
        {
            foreach (TransferFolder folder in transferFolders.Values)
            {
                bool disable = folder.IsEnabled;

                if (disable)
                {
                    disable = !(await AllFoldersPresentAsync(folder));
                }

                if (disable)
                {
                    log.ErrorFormat(connectionID, "Sanity check: Disabling {0} '{1}' due to incorrect configuration", folder.GetType().Name, folder.Name);
                    folder.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// For a download folder, the remote source must already exist, the local target is created
        /// if missing, and a remote archive is checked only in one case. For an upload folder, the
        /// local source must exist, the remote target is created if missing, and a local archive is
        /// created when archiving is on. Any other folder type fails the check.
        /// </summary>
        private async Task<bool> AllFoldersPresentAsync(TransferFolder folder)
        {
            // Check source and target folders
            bool result;
            if (folder is DownloadFolder)
            {
                result = await RemoteFolderPresentAsync(folder.StorageType, folder.SourceFolder, false)
                    && LocalFolderPresent(folder.TargetFolder, true);
                if (result)
                {
                    // The remote archive is checked (and created if missing) only when the backend
                    // archives in app data and the folder archives. In every other combination
                    // checkArchive is already true.
                    bool checkArchive = !messageHandler.BackendInfo.ArchiveInAppData() || !folder.DoArchive;
                    if (!checkArchive)
                    {
                        checkArchive = await RemoteFolderPresentAsync(folder.StorageType, folder.ArchiveFolder, true);
                    }
                    result = checkArchive;
                }

                return result;
            }

            if (folder is UploadFolder)
            {

                result = LocalFolderPresent(folder.SourceFolder, false);
                if (result)
                {
                    result = await RemoteFolderPresentAsync(folder.StorageType, folder.TargetFolder, true);
                }

                return result && (!folder.DoArchive || LocalFolderPresent(folder.ArchiveFolder, true));
            }

            // A folder of any other type is reported as not present, so the sanity check disables
            // it.
            return false;

        }

        /// <summary>
        /// Returns false on any exception, including the KeyNotFoundException thrown when no
        /// handler exists for the storage type, so such folders get disabled.
        /// </summary>
        private async Task<bool> RemoteFolderPresentAsync(CloudStorageType type, string folderPath, bool createIfMissing)
        {
            try
            {
                FolderStatus folder = await fileTransferHandlers[type].CheckFolderAsync(folderPath);
                if (folder.Exists)
                {
                    return true;
                }

                if (createIfMissing)
                {
                    // The result of the create call becomes the answer. A missing folder with
                    // createIfMissing off falls through to false.
                    return await fileTransferHandlers[type].CreateFolderAsync(null, folderPath);
                }
            }
            catch (Exception ex)
            {
                log.Error(connectionID, "Failed to check remote folder", ex);
            }

            return false;
        }

        /// <summary>
        /// Returns true for an existing directory, or after creating it when createIfMissing is
        /// set. A missing source folder, where createIfMissing is false, is logged as an error.
        /// </summary>
        private bool LocalFolderPresent(string folderPath, bool createIfMissing)
        {
            if (Directory.Exists(folderPath))
            {
                log.DebugFormat(connectionID, "Local folder '{0}' is present", folderPath);
                return true;
            }

            if (createIfMissing)
            {
                try
                {
                    Directory.CreateDirectory(folderPath);
                    log.DebugFormat(connectionID, "Local folder '{0}' was created", folderPath);
                    return true;
                }
                catch (System.Exception ex)
                {
                    log.Error(connectionID, "Local folder creation failed", ex);
                    return false;
                }
            }

            log.ErrorFormat(connectionID, "Local folder '{0}' is missing", folderPath);
            return false;
        }

        /// <summary>
        /// Enqueues download jobs for all enabled download folders concurrently and upload jobs for
        /// the upload folders one after another. It then holds the cycle while the download queue
        /// reports itself very busy.
        /// </summary>
        private async Task ProcessTransferFoldersAsync()
        {
            if (fileTransferSupportMissingInLN)
            {
                return;
            }

            // Folders that the sanity check disabled are left out.
            List<Task> tasks = new List<Task>();
            foreach (DownloadFolder downloadFolder in transferFolders.Values.OfType<DownloadFolder>().Where(f => f.IsEnabled))
            {
                // Downloads run as concurrent tasks because each lists a remote folder. Exceptions
                // other than LibraryUnavailableException surface through Task.WhenAll into Start's
                // error handler.
                tasks.Add(ProcessDownloadFolderAsync(downloadFolder));
            }
            foreach (UploadFolder uploadFolder in transferFolders.Values.OfType<UploadFolder>().Where(f => f.IsEnabled))
            {
                // Uploads run synchronously on the calling thread, since they only list local
                // folders.
                ProcessUploadFolder(uploadFolder);
            }

            await Task.WhenAll(tasks);

            // Throttle uploads when there are too many downloads (to prevent slow backend)
            int count = 0;
            // Waits in 5-second steps. The counter passes 12 on the 13th step, about 65 seconds,
            // logs the queue length and starts counting again, so the wait only ends when the
            // queue is no longer very busy.
            while (downloadQueue.VeryBusy)
            {
                await Task.Delay(5000);
                if (++count > 12) // After about a minute
                {
                    count = 0;
                    log.DebugFormat(connectionID, "Number of downloads too high for polling again: " + downloadQueue.Count);
                }
            }
        }

        /// <summary>
        /// Lists the remote files through the folder's storage handler and pushes a DownloadJob for
        /// each file that passes the filename filter. Rejected files are only logged.
        /// </summary>
        private async Task ProcessDownloadFolderAsync(DownloadFolder folder)
        {
            try
            {
                List<string> remotePaths = await fileTransferHandlers[folder.StorageType].GetFilesForDownloadAsync(folder);
                foreach (string remotePath in remotePaths)
                {
                    if (folder.FilenameFilter.Accept(remotePath))
                    {
                        DownloadJob job = new DownloadJob(connectionID, remotePath, folder, fileTransferHandlers[folder.StorageType]);
                        log.DebugFormat(connectionID, "Adding download job '{0}' to queue", job.Name);
                        downloadQueue.Push(job);
                    }
                    else
                    {
                        string fileName = Path.GetFileName(remotePath);
                        log.WarnFormat(connectionID, "File '{0}' does not pass filename filter '{1}'", fileName, folder.FilenameFilter.Pattern);
                    }
                }
            }
            catch (LibraryUnavailableException)
            {
                log.Error(connectionID, "The LN library for File Transfer is missing. Folder download will not be attempted until the service is reloaded.");
                // From here on all folder transfers are skipped until Start runs again.
                fileTransferSupportMissingInLN = true;
            }
        }

        private void ProcessUploadFolder(UploadFolder folder)
        {
            try
            {
                List<string> localPaths = GetLocalFilesForUpload(folder);
                foreach (string localPath in localPaths)
                {
                    // The filter and the upload job get the path relative to the source folder,
                    // for example "sub/a.txt", so subfolder names are part of what the filter
                    // sees.
                    string filename = MakePathRelative(localPath, folder.SourceFolder);
                    if (folder.FilenameFilter.Accept(filename))
                    {
                        UploadJob job = new UploadJob(connectionID, filename, folder, fileTransferHandlers[folder.StorageType]);
                        log.DebugFormat(connectionID, "Adding upload job '{0}' to queue", job.Name);
                        uploadQueue.Push(job);
                    }
                    else
                    {
                        string fileName = Path.GetFileName(filename);
                        log.WarnFormat(connectionID, "File '{0}' does not pass filename filter '{1}'", fileName, folder.FilenameFilter.Pattern);
                    }
                }
            }
            catch (LibraryUnavailableException)
            {
                log.Error(connectionID, "The LN library for File Transfer is missing. Folder upload will not be attempted until the service is reloaded.");
                fileTransferSupportMissingInLN = true;
            }
        }

        /// <summary>
        /// Both paths are made absolute with "/" separators, and the parent path loses its trailing
        /// "/". For example, parent "C:\Up\" and file "C:\Up\sub\a.txt" give "C:/Up" and
        /// "C:/Up/sub/a.txt", and the result is "sub/a.txt". A file outside the parent comes back
        /// as its full normalized path.
        /// </summary>
        private string MakePathRelative(string fullFilePath, string parentFolder)
        {
            // Normalize separators; the parent folder loses any trailing separator
            string normalizedParentFolder = Path.GetFullPath(parentFolder).Replace('\\', '/').TrimEnd('/');
            string normalizedFilePath = Path.GetFullPath(fullFilePath).Replace('\\', '/');

            if (normalizedFilePath.StartsWith(normalizedParentFolder, StringComparison.OrdinalIgnoreCase))
            {
                // The extra 1 skips the "/" that follows the parent path.
                normalizedFilePath = normalizedFilePath.Substring(normalizedParentFolder.Length + 1);
            }

            return normalizedFilePath;
        }

        /// <summary>
        /// The source path and a non-empty archive path are made absolute before the walk, so that
        /// the prefix comparisons in AddFilesToListRecursively compare like with like.
        /// </summary>
        private List<string> GetLocalFilesForUpload(UploadFolder folder)
        {
            log.DebugFormat(connectionID, "Retrieving files in upload folder '{0}'", folder.Name);

            List<string> fileList = new List<string>();
            string sourceFolder = Path.GetFullPath(folder.SourceFolder);
            string archiveFolder = folder.ArchiveFolder;
            if (!string.IsNullOrEmpty(archiveFolder))
            {
                archiveFolder = Path.GetFullPath(folder.ArchiveFolder);
            }
            AddFilesToListRecursively(sourceFolder, archiveFolder, fileList);
            if (fileList.Count > 0)
            {
                log.InfoFormat(connectionID, "Found {0} files in upload folder '{1}'", fileList.Count, folder.Name);
            }
            else
            {
                log.DebugFormat(connectionID, "No files found in upload folder '{0}'", folder.Name);
            }

            return fileList;
        }

        /// <summary>
        /// Adds the files under parentFolder that are not executable by extension, not locked and
        /// not hidden, while leaving out the archive folder. If the archive is not inside
        /// parentFolder, the whole tree is listed at once. If parentFolder is the archive, nothing
        /// is added. Otherwise the top level is listed and each subfolder is handled the same way.
        /// </summary>
        private void AddFilesToListRecursively(string parentFolder, string archiveFolder, List<string> fileList)
        {
            // The comparison is a case-insensitive string prefix test, so any archive path that
            // begins with parentFolder counts as lying inside it.
            if ((archiveFolder == null) || (!archiveFolder.StartsWith(parentFolder, StringComparison.InvariantCultureIgnoreCase)))
            {
                // General case: there is no archiveFolder (and no grand parent with same path)
                try
                {
                    IEnumerable<string> filePaths = Directory.EnumerateFiles(parentFolder, "*", SearchOption.AllDirectories);
                    foreach (string filePath in filePaths)
                    {
                        if (!(FileHasForbiddenExtension(filePath) || FileLockedForWriting(filePath) || FileIsHidden(filePath)))
                        {
                            fileList.Add(filePath); // Add only files that should be processed
                        }
                    }
                }
                catch (System.Exception ex) // No files found
                {
                    log.ErrorFormat(connectionID, "Listing files in folder '{0}' failed: {1}", parentFolder, ex.Message);
                }
            }
            else if (!parentFolder.Equals(archiveFolder, StringComparison.InvariantCultureIgnoreCase))
            {
                // Special case: an archiveFolder exists and this *is* a (grand)parent. We don't want to parse a Done or Error folder
                try
                {
                    // Only this folder's own files are listed here, because a subfolder may be the
                    // archive and must be reached through the recursion below.
                    IEnumerable<string> filePaths = Directory.EnumerateFiles(parentFolder);
                    foreach (string filePath in filePaths)
                    {
                        if (!(FileHasForbiddenExtension(filePath) || FileLockedForWriting(filePath) || FileIsHidden(filePath)))
                        {
                            fileList.Add(filePath); // Add only files that should be processed
                        }
                    }
                }
                catch (System.Exception ex) // No files found
                {
                    log.ErrorFormat(connectionID, "Listing files in folder '{0}' failed: {1}", parentFolder, ex.Message);
                }

                try
                {
                    // Each subfolder is visited in turn. The one that equals the archive path adds
                    // nothing.
                    IEnumerable<string> folderPaths = Directory.EnumerateDirectories(parentFolder);
                    foreach (string subFolderPath in folderPaths)
                    {
                        AddFilesToListRecursively(subFolderPath, archiveFolder, fileList);
                    }
                }
                catch (System.Exception ex) // No files found
                {
                    log.ErrorFormat(connectionID, "Listing subfolders in folder '{0}' failed: {1}", parentFolder, ex.Message);
                }
            }
        }

        /// <summary>
        /// Tries to open the file for writing with no sharing. Any failure, whether the file is in
        /// use or access is denied, counts as locked, and the handle is closed at once when the
        /// open succeeds.
        /// </summary>
        private bool FileLockedForWriting(string file)
        {
            // Can be done more simple in .NET 4.5
            try
            {
                using (File.Open(file, FileMode.Append, FileAccess.Write, System.IO.FileShare.None))
                {
                    return false; // no exception: the file is not locked
                }
            }
            catch (Exception) // exception: the file is locked
            {
                log.DebugFormat(connectionID, "File '{0}' will not be processed (Opened by another process or insufficient rights)", file);
                return true;
            }
        }

        /// <summary>
        /// The regex is tried only when the file has an extension, so files without one are never
        /// rejected here.
        /// </summary>
        private bool FileHasForbiddenExtension(string file)
        {
            string extension = Path.GetExtension(file);
            if (!string.IsNullOrEmpty(extension) && executableFileExtensions.IsMatch(extension))  // Find files with executable file extension
            {
                log.DebugFormat(connectionID, "File '{0}' will not be processed (Forbidden file extension)", file);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the Hidden attribute is set. If the attributes cannot be read,
        /// the file counts as not hidden.
        /// </summary>
        private bool FileIsHidden(string file)
        {
            bool isHidden = false;
            try
            {
                // Get the file attributes for file
                isHidden = (File.GetAttributes(file) & FileAttributes.Hidden) == FileAttributes.Hidden;
                if (isHidden)
                {
                    log.DebugFormat(connectionID, "Hidden file '{0}' will not be processed", file);
                }
            }
            catch { }

            return isHidden;
        }
        #region IDisposable Support

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the file transfer handlers once. The disposed flag makes later calls do
        /// nothing, and the queues are not touched here, which is why DisposeWhenFinished stops
        /// them first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                // Dispose managed resources!
                foreach (IFileTransferHandler handler in fileTransferHandlers.Values)
                {
                    handler.Dispose();
                }
                fileTransferHandlers.Clear();
            }

            disposed = true;
        }
        #endregion
    }
}
