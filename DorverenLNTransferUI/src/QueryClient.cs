/*
 * Client for the local query service over a net.tcp binding with SecurityMode.None. Each wrapper
 * traces the request, forwards it to Channel, and usually logs and rethrows failures. DeleteFile
 * and ExecuteCommand instead swallow errors and return false or null. ExecuteCommand temporarily
 * stretches the channel's OperationTimeout to cover the command's own timeout, then sets it back.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Diagnostics;
using System.Text;

namespace Dorveren.LN.Transfer.UI
{
    public class QueryClient : ClientBase<IQueryService> 
    {
        /// <summary>
        /// Every instance opens its own channel to the fixed local endpoint. Callers in this
        /// program Close it after a successful call and Abort it after an exception.
        /// </summary>
        public QueryClient()
            : base(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://localhost:8733/QueryService"))
        {
        }

        public List<string> GetAvailablePrinters(LNConnectionData connData)
        {
            Trace.TraceInformation("Trying to query the service for available printers for environment {0} on {1}", connData.Environment, connData.BaseURL);
            try
            {
                return base.Channel.GetAvailablePrinters(connData);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Query failed: {0}", ex.Message);
                throw;
            }
        }

        public string TestConnection(LNConnectionData connData)
        {
            Trace.TraceInformation("Trying to query the service for validity of connection parameters for environment {0} on {1}", connData.Environment, connData.BaseURL);
            try
            {
                return base.Channel.TestConnection(connData);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Query failed: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The message is passed by reference, so the service's text comes back through the same
        /// variable.
        /// </summary>
        public void UploadPrinters(LNConnectionData connData, ref string message)
        {
            Trace.TraceInformation("Trying to upload defined printers for environment {0} on {1}", connData.Environment, connData.BaseURL);
            try
            {
                base.Channel.UploadPrinters(connData, ref message);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Query failed: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Has no catch, so transport errors reach the caller; TestFileShare handles them.
        /// </summary>
        internal bool fileShareOK(string uncPath)
        {
            Trace.TraceInformation("Testing file share availability.");
            bool result = base.Channel.FileShareOK(uncPath);
            if (result)
            {
                Trace.TraceInformation("File share is available.");
            }
            else
            {
                Trace.TraceInformation("File share is not available.");
            }
            return result;
        }

        internal System.Printing.PrintQueueStatus GetPrinterStatus(string uncPath)
        {
            Trace.TraceInformation("Trying to obtain the status of printer '{0}'", uncPath);
            try
            {
                System.Printing.PrintQueueStatus result = base.Channel.GetPrinterStatus(uncPath);
                Trace.TraceInformation("Status of printer '{0}' is '{1}'", uncPath, result.ToString());
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Query failed: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Takes the timeout in minutes. A positive timeout sets the channel timeout one minute
        /// longer than the command's; a zero or negative (disabled) timeout allows 60 minutes. For
        /// example, 15 gives 16 minutes and -10 gives 60.
        /// </summary>
        internal CommandStatus ExecuteCommand(string conn, string command, string arguments, string fileName, int timeout)
        {
            Trace.TraceInformation("Trying to execute command '{0} {1}' for file '{2}'", command, arguments, fileName);
           
            // adjust operation timeout to negotiate with service timeout
            try
            {
                int minutes = timeout > 0 ? timeout + 1 : 60;
                Trace.TraceInformation("Setting OperationTimeout to {0} minutes", minutes);
                ((IContextChannel)this.Channel).OperationTimeout = new TimeSpan(0, minutes , 0);
            }
            catch(Exception ex)
            {
                Trace.TraceError("Faled to set OperationTimeout: {0}", ex.Message);
            }

            CommandStatus result = null;
            try
            {
                // Any exception becomes a null result, and callers must check for null.
                result = base.Channel.ExecuteCommand(conn, command, arguments, fileName, timeout);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Query failed: {0}", ex.Message);
                return null;
            }
            
            // A result with none of the three flags set is not logged.
            if (result.FinishedNormally)
            {
                Trace.TraceInformation("Command returned with exit code {0}", result.ExitCode);
            }
            else if (result.TimeoutOccurred)
            {
                Trace.TraceInformation("Command did not finish within timeout period");
            }
            else if (result.ErrorOccurred)
            {
                Trace.TraceInformation("Command ended with error: {0}", result.ErrorMessage);
            }

            // set back to lower value
            try
            {
                // Sets the timeout back to one minute because the same client may be reused, as
                // RetryFailuresInBackground does for its DeleteFile calls.
                Trace.TraceInformation("Resetting OperationTimeout to 1 minute");
                ((IContextChannel)this.Channel).OperationTimeout = new TimeSpan(0, 1, 0);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Faled to reset OperationTimeout: {0}", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns false both when the service reports a failed delete and when the call throws.
        /// </summary>
        public bool DeleteFile(string filePath)
        {
            Trace.TraceInformation("Trying to delete file '{0}'", filePath);
            try
            {
                bool result = base.Channel.DeleteFile(filePath);
                if (result)
                {
                    Trace.TraceInformation("Successfully deleted file '{0}'", filePath);
                }
                else
                {
                    Trace.TraceError("Failed to delete file '{0}'", filePath);
                }
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError("File deletion failed: {0}", ex.Message);
                return false; // never throw exceptions back
            }
        }

        public List<String> ListFolders(string parentFolder)
        {
            Trace.TraceInformation("Trying to list subfolders in local folder '{0}'", parentFolder);
            try
            {
                List<String> result = base.Channel.ListFolders(parentFolder);
                Trace.TraceInformation("Found {0} subfolders", result.Count);
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError("ListFolders failed: {0}", ex.Message);
                throw;
            }
        }

        public List<String> ListRemoteFolders(LNConnectionData connData, string parentFolder)
        {
            Trace.TraceInformation("Trying to list subfolders in remote folder '{0}'", parentFolder);
            try
            {
                List<String> result = base.Channel.ListRemoteFolders(connData, parentFolder);
                Trace.TraceInformation("Found {0} subfolders", result.Count);
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError("ListRemoteFolders failed: {0}", ex.Message);
                throw;
            }
        }

        public bool CreateFolder(string folderPath)
        {
            Trace.TraceInformation("Trying to create folder '{0}'", folderPath);
            try
            {
                bool result = base.Channel.CreateFolder(folderPath);
                Trace.TraceInformation("CreateFolder returned '{0}'", result);
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError("CreateFolder failed: {0}", ex.Message);
                throw;
            }
        }

        public bool CreateRemoteFolder(LNConnectionData connData, string folderPath)
        {
            Trace.TraceInformation("Trying to create remote folder '{0}'", folderPath);
            try
            {
                bool result = base.Channel.CreateRemoteFolder(connData, folderPath);
                Trace.TraceInformation("CreateRemoteFolder returned '{0}'", result);
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError("CreateRemoteFolder failed: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds a one-line trace from the status flags. IsUnknown is tested first, so an
        /// unchecked folder is never reported as missing.
        /// </summary>
        public FolderStatus CheckFolder(string folderPath)
        {
            Trace.TraceInformation("Trying to get status of folder '{0}'", folderPath);
            try
            {
                FolderStatus result = base.Channel.CheckFolder(folderPath);
                StringBuilder sb = new StringBuilder("Folder ");
                if (result.IsUnknown)
                {
                    sb.Append("could not be checked");
                }
                else if (!result.Exists)
                {
                    sb.Append("does not exist");
                }
                else
                {
                    sb.Append("exists and is ");
                    if (!result.IsWritable)
                        sb.Append("not ");
                    sb.Append("writable");
                }

                Trace.TraceInformation(sb.ToString());
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError("CheckFolder failed: {0}", ex.Message);
                throw;
            }
        }

        public FolderStatus CheckRemoteFolder(LNConnectionData connData, string folderPath, CloudStorageType storageType)
        {
            Trace.TraceInformation("Trying to get status of remote folder '{0}'", folderPath);
            try
            {
                // Only CloudStorageType.LN uses CheckRemoteFolder; every other storage type goes
                // through CheckS3Folder.
                FolderStatus result = (storageType == CloudStorageType.LN) ? base.Channel.CheckRemoteFolder(connData, folderPath) : Channel.CheckS3Folder(connData, folderPath); 
                StringBuilder sb = new StringBuilder("Folder ");
                if (result.IsUnknown)
                {
                    sb.Append("could not be checked");
                }
                else if (!result.Exists)
                {
                    sb.Append("does not exist");
                }
                else
                {
                    sb.Append("exists and is ");
                    if (!result.IsWritable)
                        sb.Append("not ");
                    sb.Append("writable");
                }

                // Added whatever the storage type, whenever IsS3Accessible is false.
                if (!result.IsS3Accessible)
                {
                    sb.Append(" -- S3 bucket could not be accessed");
                }

                Trace.TraceInformation(sb.ToString());
                return result;
            }
            catch (Exception ex)
            {
                Trace.TraceError("CheckRemoteFolder failed: {0}", ex.Message);
                throw;
            }
        }
    }
}
