/*
 * Answers one-off requests made through IQueryService: testing an LN connection, listing or
 * uploading printers, and checking, listing or creating local and remote folders. Each remote call
 * builds a fresh LNConnection from LNConnectionData and wraps it in a handler. It then blocks on
 * the async operation and closes the connection with 30 in a finally block, so no connection
 * outlives the call. Failures come back as return values rather than exceptions: an error string,
 * false, an empty list or an unknown FolderStatus. Most of them are logged under the connection
 * name.
 */
using Dorveren.LN.Transfer.LN;
using Dorveren.LN.Transfer.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Printing;
using System.Text;

namespace Dorveren.LN.Transfer
{
    public class QueryService : IQueryService
    {
        public List<string> GetAvailablePrinters(LNConnectionData connData)
        {
            List<string> printers = new List<string>();

            // Created before the try so the finally block can always reach it and close it.
            LNConnection conn = CreateConnection(connData); 
            try
            {
                // A bare LNPrintItemRetriever rather than one from PrintItemRetrieverFactory, so
                // no custom type or Configuration is involved; it only needs a message handler to
                // query destinations.
                LNPrintItemRetriever itemRetriever = new LNPrintItemRetriever(conn.ConnectionParameters.ConnectionName);
                LNMessageHandler messageHandler = new LNMessageHandler(conn);
                itemRetriever.MessageHandler = messageHandler;
                 
                // Result blocks until the task completes; a fault surfaces as an
                // AggregateException that the empty catch swallows, so a failure returns whatever
                // was collected, normally an empty list, with nothing logged.
                List<PrintDestination> destinations = itemRetriever.GetAvailablePrintDestinationsAsync().Result;
                foreach (PrintDestination destination in destinations)
                {
                    // Only Printer destinations are reported; other PrintDestination kinds are
                    // skipped.
                    if (destination is Printer)
                    {
                        printers.Add(destination.UNCPath);
                    }
                }
            }
            catch // ignore
            {
            }
            finally 
            { 
                conn.CloseConnection(30); 
            }
            return printers;
        }

        public string TestConnection(LNConnectionData connData)
        {
            // Null means the connection test passed; any failure replaces it with the flattened
            // exception text.
            string error = null;

            LNConnection conn = CreateConnection(connData);
            try
            {
                // Wait wraps any open failure in an AggregateException, which GetExceptionMessage
                // unpacks into the inner messages.
                conn.OpenConnectionAsync().Wait();
                LNMessageHandler messageHandler = new LNMessageHandler(conn);
                // BackendInfo is read here so its protocol version can be logged on success.
                BackendInfo backendInfo = messageHandler.BackendInfo;
                log.DebugFormat(conn.ConnectionParameters.ConnectionName, "TestConnection succeeded: backend supports protocol {0}", backendInfo.ProtocolVersion);
            }
            catch (Exception ex)
            {
                error = GetExceptionMessage(ex);

                log.ErrorFormat(conn.ConnectionParameters.ConnectionName, "TestConnection failed: {0}", error);
            }
            finally
            {
                conn.CloseConnection(30);
            }

            return error;
        }

        /// <summary>
        /// The ref message is always overwritten: on success with the text UploadPrintersAsync
        /// returns, on failure with the flattened exception message.
        /// </summary>
        public void UploadPrinters(LNConnectionData connData, ref string message)
        {
            LNConnection conn = CreateConnection(connData);
            try
            {
                LNPrintItemRetriever itemRetriever = new LNPrintItemRetriever(connData.ConnectionName);
                itemRetriever.MessageHandler = new LNMessageHandler(conn);

                message = itemRetriever.UploadPrintersAsync().Result;
            }
            catch (Exception ex)
            {
                // The retriever has logged the failure; the caller gets its message.
                message = GetExceptionMessage(ex);
            }
            finally 
            { 
                conn.CloseConnection(30); 
            }
        }

        /// <summary>
        /// Maps the LNConnectionData fields positionally onto LNConnectionParameters, so this order
        /// must match that constructor's parameter list.
        /// </summary>
        private static LNConnection CreateConnection(LNConnectionData connData)
        {
            return new LNConnection(new LNConnectionParameters(
                connData.AuthenticationType,
                connData.BaseURL,
                connData.Environment,
                connData.Username,
                connData.EncryptedPassword,
                connData.Command,
                connData.IonapiJson,
                connData.ConnectionName,
                connData.PollingInterval,
                connData.PollingIntervalS3,
                connData.Context));
        }

        /// <summary>
        /// Flattens an exception into text. An AggregateException contributes each inner exception
        /// recursively, joined by newlines; any other exception contributes only its own Message,
        /// not its InnerException. Example: an aggregate holding errors "timeout" and "denied"
        /// yields "timeout", a newline, then "denied"; nested aggregates flatten the same way.
        /// </summary>
        private static string GetExceptionMessage(Exception ex)
        {
            StringBuilder message = new StringBuilder();

            if (ex is AggregateException)
            {
                foreach (Exception innerEx in ((AggregateException)ex).InnerExceptions)
                {
                    // The separator goes only between entries, so the result has no leading
                    // newline.
                    if (message.Length > 0) message.Append("\n");
                    message.Append(GetExceptionMessage(innerEx));
                }
            }
            else
            {
                message.Append(ex.Message);
            }

            return message.ToString();
        }

        public bool FileShareOK(string uncPath)
        {
            // The millisecond timestamp keeps the probe file's name from matching an earlier probe
            // or one made in another millisecond.
            string testFilePath = Path.Combine(uncPath, "LNTransferTestFile_" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            try
            {
                // Close releases the handle returned by File.Create so the delete that follows
                // isn't blocked by the open stream.
                File.Create(testFilePath).Close();
                File.Delete(testFilePath);

                return true;
            }
            catch
            {
                // Any failure to create or delete the probe counts as not writable, including a
                // folder that doesn't exist.
                return false;
            }
        }

        public PrintQueueStatus GetPrinterStatus(string uncPath)
        {
            Printer printer = new Printer();
            // Unlike most methods here, nothing is caught, so an exception from Initialize reaches
            // the caller.
            printer.Initialize(uncPath);

            return printer.Status;
        }

        public CommandStatus ExecuteCommand(string conn, string command, string arguments, string fileName, int timeout)
        {
            try
            {                
                return FileShareItemPrinter.ExecuteCommand(conn, command, arguments, fileName, timeout, false);
            }
            catch (Exception ex)
            {
                log.ErrorFormat(conn, "Command execution failed: {0}", ex.Message);
                // Failures become a CommandStatus built from the exception, so callers always
                // receive a status object.
                return new CommandStatus(ex);
            }
        }

        public bool DeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
                return true;
            }
            catch (Exception ex)
            {
                // No connection is involved, so null fills the connection-name slot of the logger
                // call.
                log.ErrorFormat(null, "File deletion failed: {0}", ex.Message);
                return false;
            }
        }

        public List<string> ListFolders(string parentFolder)
        {
            // Built outside the try, so a null or malformed path throws to the caller, while a
            // missing folder is caught below.
            DirectoryInfo parentInfo = new DirectoryInfo(parentFolder);
            List<string> folders = new List<string>();
            try
            {
                // Only the immediate subfolders' names are returned, not full paths; a missing or
                // unreadable parent yields an empty list without logging.
                DirectoryInfo[] subFolders = parentInfo.GetDirectories();
                foreach (DirectoryInfo folder in subFolders)
                {
                    folders.Add(folder.Name);
                }
            }
            catch
            {
            }

            return folders;
        }

        public List<string> ListRemoteFolders(LNConnectionData connData, string parentFolder)
        {
            LNConnection conn = CreateConnection(connData);
            try
            {
                LNFileTransferHandler fileTransfer = new LNFileTransferHandler(conn);
                return fileTransfer.ListFoldersAsync(null, parentFolder).Result;
            }
            catch (Exception ex)
            {
                log.ErrorFormat(connData.ConnectionName, "ListRemoteFolders failed: {0}", ex.Message);
                // An empty list on failure means callers can't tell an error from a folder with no
                // subfolders.
                return new List<string>(0);
            }
            finally
            {
                conn.CloseConnection(30);
            }
        }

        public bool CreateFolder(string folderPath)
        {
            try
            {
                DirectoryInfo folderInfo = Directory.CreateDirectory(folderPath);
                // CreateDirectory also succeeds when the folder already exists, so true means the
                // folder is present afterward, not that it was newly made.
                return folderInfo.Exists;
            }
            catch (Exception e)
            {
                log.ErrorFormat(null, "CreateFolder('{0}') failed: {1}", folderPath, e.Message);
                return false;
            }
        }

        public bool CreateRemoteFolder(LNConnectionData connData, string folderPath)
        {
            LNConnection conn = CreateConnection(connData);
            try
            {
                LNFileTransferHandler fileTransfer = new LNFileTransferHandler(conn);
                return fileTransfer.CreateFolderAsync(null, folderPath).Result;
            }
            catch (Exception e)
            {
                log.ErrorFormat(connData.ConnectionName, "CreateRemoteFolder('{0}') failed: {1}", folderPath, e.Message);
                return false;
            }
            finally
            {
                conn.CloseConnection(30);
            }
        }

        public FolderStatus CheckFolder(string folderPath)
        {
            FolderStatus status = new FolderStatus();

            try
            {
                DirectoryInfo folderInfo = new DirectoryInfo(folderPath);
                // Existence and writability are checked separately, so a folder that exists but
                // rejects the probe reports Exists true and IsWritable false. FileShareOK catches
                // its own errors, so IsUnknown is set only when DirectoryInfo throws.
                status.Exists = folderInfo.Exists;
                status.IsWritable = FileShareOK(folderPath);
            }
            catch (Exception e)
            {
                log.ErrorFormat(null, "CheckFolder failed: {0}", e.Message);
                status.IsUnknown = true;
            }

            return status;
        }

        public FolderStatus CheckRemoteFolder(LNConnectionData connData, string folderPath)
        {
            LNConnection conn = CreateConnection(connData);
            try
            {
                LNFileTransferHandler handler = new LNFileTransferHandler(conn);
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, which lets the LibraryUnavailableException catch below match
                // it.
                FolderStatus status = handler.CheckFolderAsync(folderPath).GetAwaiter().GetResult();
                // UseS3 is set to 0 on every exit of this method, success or failure.
                status.UseS3 = 0;
                return status;
            }
            catch (LibraryUnavailableException)
            {
                // This exception type is singled out so the status also carries
                // LibraryUnavailable; other failures only mark the status unknown.
                log.ErrorFormat(connData.ConnectionName, "CheckRemoteFolder failed"); 
                FolderStatus status = new FolderStatus().AsUnknown();
                status.UseS3 = 0;
                status.LibraryUnavailable = true; 
                return status;
            }
            catch (Exception e)
            {
                log.ErrorFormat(connData.ConnectionName, "CheckRemoteFolder failed: {0}", e.Message);
                FolderStatus status = new FolderStatus().AsUnknown();
                status.UseS3 = 0;
                return status;
            }
            finally
            {
                conn.CloseConnection(30);
            }
        }

        /// <summary>
        /// Checks the folder through the transport the handler reports. When UseS3() is false it
        /// behaves like CheckRemoteFolder; otherwise the S3 handler's status is returned as it
        /// comes. Both catch blocks set UseS3 to 1, whichever branch failed.
        /// </summary>
        public FolderStatus CheckS3Folder(LNConnectionData connData, string folderPath)
        {
            LNConnection conn = CreateConnection(connData);
            try
            {
                LNFileTransferHandler handler = new LNFileTransferHandler(conn);

                if (!handler.UseS3())
                {
                    FolderStatus status = handler.CheckFolderAsync(folderPath).GetAwaiter().GetResult();
                    status.UseS3 = 0;
                    return status;
                }

                S3FileTransferHandler s3Handler = new S3FileTransferHandler(conn);
                // GetAwaiter().GetResult() again keeps the original exception type, so the catches
                // below can tell LibraryUnavailableException apart.
                return s3Handler.CheckFolderAsync(folderPath).GetAwaiter().GetResult();
            }
            catch (LibraryUnavailableException)
            {
                log.ErrorFormat(connData.ConnectionName, "CheckRemoteFolder failed");
                FolderStatus status = new FolderStatus().AsUnknown();
                status.UseS3 = 1;
                status.LibraryUnavailable = true;
                return status;
            }
            catch (Exception e)
            {
                log.ErrorFormat(connData.ConnectionName, "CheckRemoteFolder failed: {0}", e.Message);
                FolderStatus status = new FolderStatus().AsUnknown();
                status.UseS3 = 1;
                return status;
            }
            finally
            {
                conn.CloseConnection(30);
            }
        }
        /// <summary>
        /// Shared by all instances; its calls take the connection name first, or null for
        /// local-only operations.
        /// </summary>
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(QueryService));
    }
}
