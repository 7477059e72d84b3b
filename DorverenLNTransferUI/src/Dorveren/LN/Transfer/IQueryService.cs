/*
 * Defines the WCF service contract that the UI calls through QueryClient, with every member marked
 * as an operation. Some operations take only a path or command text. Others also take an
 * LNConnectionData, which the connection view builds from its settings with the password
 * encrypted.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.ServiceModel;
using System.ServiceProcess;

namespace Dorveren.LN.Transfer
{
    [ServiceContract]
    public interface IQueryService
    {
        [OperationContract]
        List<String> GetAvailablePrinters(LNConnectionData connData);

        [OperationContract]
        String TestConnection(LNConnectionData connData);

        /// <summary>
        /// Because message is passed by ref, the service's text comes back to the caller, which
        /// shows it as the upload result.
        /// </summary>
        [OperationContract]
        void UploadPrinters(LNConnectionData connData, ref String message);

        [OperationContract]
        Boolean FileShareOK(String uncPath);

        [OperationContract]
        PrintQueueStatus GetPrinterStatus(String uncPath);

        [OperationContract]
        CommandStatus ExecuteCommand(String conn, String command, String arguments, String fileName, int timeout);

        [OperationContract]
        Boolean DeleteFile(String filePath);

        [OperationContract]
        List<String> ListFolders(String parentFolder);

        [OperationContract]
        List<String> ListRemoteFolders(LNConnectionData connData, String parentFolder);

        [OperationContract]
        Boolean CreateFolder(String folderPath);

        [OperationContract]
        Boolean CreateRemoteFolder(LNConnectionData connData, String folderPath);

        [OperationContract]
        FolderStatus CheckFolder(String folderPath);

        [OperationContract]
        FolderStatus CheckRemoteFolder(LNConnectionData connData, String folderPath);


		[OperationContract]
		FolderStatus CheckS3Folder(LNConnectionData connData, String folderPath);
        
    }
}
