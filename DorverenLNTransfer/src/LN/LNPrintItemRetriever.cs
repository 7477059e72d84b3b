using System;
using System.Collections.Generic;
using System.Xml;
using Dorveren.LN.Transfer.Utils;
using System.Threading.Tasks;
using System.IO;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Threading;

namespace Dorveren.LN.Transfer.LN
{
    public class LNPrintItemRetriever : IPrintItemRetriever, IDisposable
    {
        /// <summary>
        /// Null until MessageHandler is first read or assigned. Dispose disposes it and clears it,
        /// so a later read fetches a new handler from the cache.
        /// </summary>
        private LNMessageHandler handler;
        /// <summary>
        /// Only the latest source is kept. NewCancellationToken replaces it, AgentActive cancels
        /// it, and Dispose disposes it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(LNPrintItemRetriever));

        /// <summary>
        /// Passed as the first argument to every log call and to each PrinterInfo this class
        /// builds.
        /// </summary>
        private string connection;

        /// <summary>
        /// Makes Dispose idempotent: later calls return at once.
        /// </summary>
        private bool disposed;

        public LNPrintItemRetriever(string conn)
        {
            connection = conn;
        }

        /// <summary>
        /// The cache is read only while the field is null. Changing Configuration after the first
        /// read has no effect until the handler is cleared.
        /// </summary>
        public LNMessageHandler MessageHandler
        {
            get
            {
                if (handler == null)
                    handler = LNMessageHandlerCache.Get(Configuration);

                return handler;
            }
            set
            {
                handler = value;
            }
        }

        public XmlNode Configuration { get; set; }

        /// <summary>
        /// Sends one PrinterInfo per destination, in list order, and converts each returned
        /// LNItemInfo. A failure in sending or converting is logged and swallowed, so the caller
        /// gets whatever was converted before the failure, possibly an empty list.
        /// </summary>
        public async Task<List<PrintItem>> GetAvailablePrintItemsAsync<T>(List<T> printDestinations) where T : PrintDestination
        {
            log.DebugFormat(connection, "Retrieve print items for {0} printer(s)", printDestinations != null ? printDestinations.Count : 0);
            var request = new GetPrintItemsInfoRequest();
            // The array is sized to the list count, so the running index i fills every slot
            // exactly once.
            request.printerList = new PrinterInfo[printDestinations.Count];
            int i = 0;
            foreach (T printer in printDestinations)
            {
                var printDestination = (PrintDestination)printer;
                request.printerList[i++] = PrinterInfo.Create(connection, printDestination);
            }
            var printItems = new List<PrintItem>();
            try
            {
                var response = await MessageHandler.SendMessageAsync<GetPrintItemsInfoRequest, GetPrintItemsInfoResponse>(request);
               
                // If a conversion throws, the loop stops, but items already added remain in the
                // returned list.
                foreach (LNItemInfo itemInfo in response.printItems)
                {
                    printItems.Add(itemInfo.ToPrintItem());
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat(connection, "Could not obtain available print items (Exception: {0})", e.GetAllMessages());
            }
            // A non-empty result is logged at Info level, while an empty one is only logged at
            // Debug level.
            if (printItems.Count > 0)
                log.InfoFormat(connection, "Retrieved {0} print items", printItems.Count);
            else
                log.Debug(connection, "No print items available");
            return printItems;
        }

        /// <summary>
        /// Returns only destinations whose id is a UNC path. On any failure it returns the
        /// destinations gathered so far.
        /// </summary>
        public async Task<List<PrintDestination>> GetAvailablePrintDestinationsAsync()
        {
            log.Debug(connection, "Retrieve available print destinations");
            var request = new GetPrintersRequest();
            var printers = new List<PrintDestination>();
            try
            {
                var response = await MessageHandler.SendMessageAsync<GetPrintersRequest, GetPrintersResponse>(request);
                foreach (PrinterInfo serverPrinter in response.printerList)
                {
                    // We only support network printers
                    if (serverPrinter.id.StartsWith(@"\\"))
                    {
                        // Check if the incoming printer network connection is active, if not, deactivate it 
                        var directory = new DirectoryInfo(serverPrinter.id);
                        // DirectoryInfo.Exists returns false rather than throwing when the share
                        // can't be reached. For example, an unreachable \\server\queue gives
                        // active = false.
                        var active = directory.Exists;

                        // The flag passed is the inverse of active, so unreachable printers are
                        // still listed but marked inactive.
                        printers.Add(serverPrinter.ToPrintDestination(!active));
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat(connection, "Could not retrieve available print destinations (Exception: {0})", e.GetAllMessages());
            }
            log.DebugFormat(connection, "Retrieved {0} print destinations", printers.Count);
            return printers;
        }

        /// <summary>
        /// Searches every domain of the current forest for printQueue objects and uploads their UNC
        /// names and descriptions in one request. It returns the server's ErrorMessage, which may
        /// be null. Unlike the other public methods, it logs exceptions and rethrows them, so no
        /// upload happens if directory access fails.
        /// </summary>
        public async Task<string> UploadPrintersAsync()
        {
            log.Debug(connection, "Upload printers");
            UploadPrintersRequest request = new UploadPrintersRequest();

            var printers = new List<PrinterInfo>();

            try
            {
                // If the current forest can't be reached, this throws, and the exception ends up
                // in the outer catch and is rethrown.
                foreach (var domain in Forest.GetCurrentForest().Domains)
                {
                    // The LDAP path is built from each domain's name, and all matches across
                    // domains go into one list.
                    using (var dirEntry = new DirectoryEntry("LDAP://" + ((Domain)domain).Name))
                    using (var searcher = new DirectorySearcher(dirEntry))
                    {
                        searcher.Filter = "(objectCategory=printQueue)";

                        // The result collection holds unmanaged directory resources, hence its own
                        // using block.
                        using (var results = searcher.FindAll())
                        {
                            foreach (SearchResult srPrinter in results)
                            {
                                // A missing attribute yields an empty collection, so the Count
                                // checks are what skip entries without it. Only the first value is
                                // used.
                                var unc = srPrinter.Properties["uncname"];
                                if (unc.Count > 0)
                                {
                                    var printer = new PrinterInfo(connection);

                                    // Check if printer path is valid XmlChars string. Device with invalid chars cannot be processed and sent to LN
                                    // This can happen if someone adds printer path in wrong way 
                                    var uncValue = unc[0].ToString();
                                    try
                                    {
                                        // VerifyXmlChars returns the string unchanged when every
                                        // character is legal in XML and throws XmlException at the
                                        // first illegal one.
                                        printer.id = System.Xml.XmlConvert.VerifyXmlChars(uncValue);
                                    }
                                    catch (System.Xml.XmlException xe)
                                    {
                                        log.ErrorFormat(connection, "Skipping printer: UNC path '{0}' contains invalid characters: {1}", uncValue, xe.Message);
                                        // Drops only this printer; the search loop carries on with
                                        // the next result.
                                        continue;
                                    }

                                    var desc = srPrinter.Properties["description"];
                                    if (desc.Count > 0)
                                    {
                                        var descValue = desc[0].ToString();
                                        // Check if description is valid XmlChars string. If not, we still process the device. Just skip description in this case.
                                        try
                                        {
                                            // If this check throws, desc stays unset and the
                                            // printer is still added below.
                                            printer.desc = System.Xml.XmlConvert.VerifyXmlChars(descValue);
                                        }
                                        catch (System.Xml.XmlException xe)
                                        {
                                            log.WarnFormat(connection, "Description of printer '{0}' contains invalid characters: {1}", uncValue, xe.Message);
                                        }
                                    }
                                    // Printers are added in directory result order, domain by
                                    // domain.
                                    printers.Add(printer);
                                }
                            }
                        }
                    }
                }
                // Sent even when no printers were found, in which case the list is an empty array.
                request.printerList = printers.ToArray();
                log.DebugFormat(connection, "Discovered {0} printers in the Active Directory.", printers.Count);
                var response = await MessageHandler.SendMessageAsync<UploadPrintersRequest, UploadPrintersResponse>(request);
                // A non-null ErrorMessage is logged at Info level rather than treated as an error;
                // it is returned either way.
                if (response.ErrorMessage != null)
                {
                    log.Info(connection, response.ErrorMessage);
                }
                return response.ErrorMessage;
            }
            catch (Exception e)
            {
                log.ErrorFormat(connection, "Error sending printers to LN (Exception: {0})", e.GetAllMessages());
                // Rethrows with the original stack after logging.
                throw;
            }
        }

        /// <summary>
        /// Does nothing if the handler was never created.
        /// </summary>
        public void AgentInactive()
        {
            // the service will become INACTIVE so we should close our persistent 
            // connection with LN
            if (handler != null)
            {
                // connection is closed on a parallell running thread
                var token = NewCancellationToken();
                // The close task is not awaited, so this method returns before the connection is
                // closed.
                handler.CloseConnectionAsync(token);
            }
        }

        /// <summary>
        /// Disposes the previous source before replacing it, so AgentActive can only cancel the
        /// most recent close.
        /// </summary>
        private CancellationToken NewCancellationToken()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Dispose();
            }
            cancellationTokenSource = new CancellationTokenSource();
            return cancellationTokenSource.Token;
        }

        /// <summary>
        /// The source is not reset after cancelling. A repeated call cancels an already cancelled
        /// source, which has no further effect.
        /// </summary>
        public void AgentActive()
        {
            if (cancellationTokenSource != null)
            {
                // cancel async ops that was running before the service became inactive
                cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Returns null only when both the file-transfer attempt and the content-request fallback
        /// fail.
        /// </summary>
        public async Task<PrintItem> DownloadPrintItemAsync(PrintDestination printDestination, PrintItemID id)
        {
            log.DebugFormat(connection, "Downloading item '{0}' using webuiclient file transfer", id);

            if (id.ID.StartsWith("s3://"))
            {
                PrintItem printItem = new PrintItem { ID = id };
                string key = id.ID.Substring("s3://".Length);
                int pos = key.LastIndexOf('/');
                string filename = key.Substring(pos + 1);
                printItem.Printer = printDestination;
                printItem.Filename = filename;
                // Blocks until the S3 download finishes, then returns the item with its contents
                // set.
                printItem.Contents = AWSS3Helper.DoDownloadObjectAsync(MessageHandler, key, AWSS3Helper.BucketType.TempData).Result;
                return printItem;
            }

            // Use new "file download" mechanism
            var filenameRequest = new GetPrintItemFilenameRequest();
            filenameRequest.printItem = new LNItemInfo();
            filenameRequest.printItem.id = new LNItemID(id);
            try
            {
                var filenameResponse = await MessageHandler.SendMessageAsync<GetPrintItemFilenameRequest, GetPrintItemFilenameResponse>(filenameRequest);
                // Copied into the request item so the fallback carries the original filename if a
                // later step fails.
                filenameRequest.printItem.originalFilename = filenameResponse.printItem.originalFilename;

                var downloadStream = await MessageHandler.DownloadFromServerAsync(filenameResponse.printItem.filename);

                log.DebugFormat(connection, "Download completed for item '{0}'", id);

                // Destroy temp file
                await DestroyPrintItemTempFileAsync(filenameResponse.printItem.filename);

                return filenameResponse.printItem.ToPrintItem(downloadStream);
            }
            catch
            {
                log.DebugFormat(connection, "Failed to download item '{0}' using webuiclient file transfer", id);
            }

            log.DebugFormat(connection, "Downloading item '{0}'", id);
            // The fallback reuses the same LNItemInfo, so it sends the item id and, if the
            // filename step got that far, the original filename.
            var request = new GetPrintItemContentRequest();
            request.printItem = filenameRequest.printItem;
            request.printItem.id = filenameRequest.printItem.id;

            try
            {
                var response = await MessageHandler.SendMessageAsync<GetPrintItemContentRequest, GetPrintItemContentResponse>(request);
                log.DebugFormat(connection, "Download completed for item '{0}'", id);
                // Here the contents come back inside the response, so ToPrintItem is called
                // without a stream.
                return response.printItem.ToPrintItem();
            }
            catch (Exception e)
            {
                log.ErrorFormat(connection, "Could not retrieve item '{0}'. Error: {1}", id, e.GetAllMessages());
            }
            return null;
        }

        /// <summary>
        /// Informs the LN system that the print item has the given <see cref="ItemStatus"/>.
        /// </summary>
        /// <param name="id">The <see cref="PrintItemID"/> identifying the print item.</param>
        /// <param name="status">The new status of the print item. Cannot be null.</param>
        /// <param name="failureReason">The reason why printing failed (only applicable in case of printing failure)</param>
        /// <returns><code>true</code> if the action was successful, <code>false</code> otherwise.</returns>
        public async Task<bool> ChangeItemStatusAsync(PrintItemID id, ItemStatus status, string failureReason = null)
        {
            log.DebugFormat(connection, "Change status for item '{0}' to '{1}'", id, status);

            // For S3 items no LN message is sent and failureReason is ignored. Only Done triggers
            // deletion of the object; any other status returns true without doing anything.
            if (id.ID.StartsWith("s3://"))
            {
                if (status == ItemStatus.Done)
                {
                    string key = id.ID.Substring("s3://".Length);
                    int pos = key.LastIndexOf('/');
                    // Example: key "tok/report.pdf" splits into token "tok" and filename
                    // "report.pdf", both passed to the delete call.
                    string token = key.Substring(0, pos);
                    string filename = key.Substring(pos + 1);
                    bool ok = AWSS3Helper.DoDeleteDownloadedObjectAsync(MessageHandler, token, filename, AWSS3Helper.BucketType.TempData).Result;
                    if (!ok)
                    {
                        log.ErrorFormat(connection, "Cannot delete print item from S3: " + key);
                        return false;
                    }
                }
                return true;
            }
            else
            {
                var request = new ChangePrintItemStatusRequest();
                request.printItem = new LNItemInfo();
                request.printItem.id = new LNItemID(id);
                // The status's Description is the value sent to LN.
                request.printItem.status = status.Description;
                request.printItem.failureReason = failureReason;
                try
                {
                    var response = await MessageHandler.SendMessageAsync<ChangePrintItemStatusRequest, ChangePrintItemStatusResponse>(request);

                    // A status change counts as successful only when the response has no
                    // ErrorMessage.
                    var changed = response.ErrorMessage == null;
                    if (changed)
                    {
                        log.Debug(connection, "status-change|succeeded|" + id);
                    }
                    else
                    {
                        log.Debug(connection, "status-change|failed|" + id + "|" + response.ErrorMessage);
                    }
                    return changed;
                }
                catch (Exception e)
                {
                    log.ErrorFormat(connection, "Could not change item status (Exception: {0})", e.GetAllMessages());
                }
            }
            // Reached only when sending the status change threw.
            return false;
        }

        /// <summary>
        /// Never throws: both an error reply and an exception are only logged, so callers can await
        /// it without guarding.
        /// </summary>
        private async Task DestroyPrintItemTempFileAsync(string filename)
        {
            log.Debug(connection, "Removing downloaded temp file.");
            var request = new DestroyTempFileRequest();
            request.filename = filename;
            try
            {
                var response = await MessageHandler.SendMessageAsync<DestroyTempFileRequest, DestroyTempFileResponse>(request);
                if (response.ErrorMessage == null)
                {
                    log.Debug(connection, "Removing downloaded temp file succeeded");
                    return;
                }                
                log.DebugFormat(connection, "Removing downloaded temp file failed with error message '{0}'", response.ErrorMessage);
            }
            catch (Exception e)
            {
                log.ErrorFormat(connection, "Could not remove downloaded temp file (Exception: {0})", e.GetAllMessages());
            }
        }

        /// <summary>
        /// Standard dispose pattern. The finalizer is suppressed after managed cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The handler and cancellation source are released only when disposing is true. The
        /// disposed flag is set in both cases, so cleanup never runs twice.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                if (handler != null)
                {
                    handler.Dispose();
                    handler = null;
                }
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Dispose();
                    cancellationTokenSource = null;
                }
            }

            disposed = true;
        }
    }
}
