/*
 * Declares a WCF service for querying printers, testing connections, checking file shares, running
 * commands, deleting files, and listing, creating and checking folders. Operations that take
 * LNConnectionData work through that connection; ListFolders, CreateFolder and CheckFolder have
 * remote counterparts that differ only by that extra argument. CheckS3Folder covers folders in S3.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Printing;

namespace Dorveren.LN.Transfer
{
    /// <summary>
    /// ServiceContract and OperationContract expose each method as a WCF operation, so every
    /// argument and return type must be serializable by WCF.
    /// </summary>
    [ServiceContract]
    public interface IQueryService
    {
        [OperationContract]
        List<string> GetAvailablePrinters(LNConnectionData connData);

        [OperationContract]
        string TestConnection(LNConnectionData connData);

        /// <summary>
        /// Because message is passed by ref, its value travels to the service and a possibly
        /// changed value comes back to the caller.
        /// </summary>
        [OperationContract]
        void UploadPrinters(LNConnectionData connData, ref string message);

        [OperationContract]
        bool FileShareOK(string uncPath);

        /// <summary>
        /// Returns the PrintQueueStatus flags from System.Printing for the queue at the given path.
        /// </summary>
        [OperationContract]
        PrintQueueStatus GetPrinterStatus(string uncPath);

        [OperationContract]
        CommandStatus ExecuteCommand(string conn, string command, string arguments, string fileName, int timeout);

        [OperationContract]
        bool DeleteFile(string filePath);

        [OperationContract]
        List<string> ListFolders(string parentFolder);

        [OperationContract]
        List<string> ListRemoteFolders(LNConnectionData connData, string parentFolder);

        [OperationContract]
        bool CreateFolder(string folderPath);

        [OperationContract]
        bool CreateRemoteFolder(LNConnectionData connData, string folderPath);

        [OperationContract]
        FolderStatus CheckFolder(string folderPath);

        [OperationContract]
        FolderStatus CheckRemoteFolder(LNConnectionData connData, string folderPath);

        [OperationContract]
        FolderStatus CheckS3Folder(LNConnectionData connData, string folderPath);
    }
}
