/*
 * Carries out file transfer operations against S3 by passing each call, together with the
 * MessageHandler from the base class, to AWSS3Helper. Before each object download, upload, copy or
 * delete, backslashes in file paths are turned into forward slashes, because S3 object keys use
 * '/' as separator. Archiving copies the object to the archive and then deletes the original.
 * Folder creation reports success without any S3 call, and folder checks log the result when debug
 * logging is on. Dispose runs its base logic only once per instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer.LN
{
    public class S3FileTransferHandler : AbstractFileTransferHandler
    {
        /// <summary>
        /// One logger shared by all instances.
        /// </summary>
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(S3FileTransferHandler));

        /// <summary>
        /// Set by the first Dispose call so that later calls skip base.Dispose.
        /// </summary>
        private bool disposed = false;

        public S3FileTransferHandler(System.Xml.XmlNode connectionConfig) : base(connectionConfig)
        {
        }

        public S3FileTransferHandler(LNConnection connection) : base(connection)
        {
        }

        public override async Task<List<String>> GetFilesForDownloadAsync(DownloadFolder folder)
        {
            return await AWSS3Helper.GetFilesForDownloadAsync(MessageHandler, folder);
        }

        public override async Task<Boolean> DownloadFileAsync(DownloadFolder folder, String filePath)
        {
            // For example "in\data\a.txt" becomes "in/data/a.txt" before the download.
            return await AWSS3Helper.DownloadObjectAsync(MessageHandler, folder, filePath.Replace('\\', '/'));
        }

        public override async Task<Boolean> ArchiveFileAsync(DownloadFolder folder, String filePath)
        {
            // When DoArchive is false, the object is deleted without being copied first.
            if(folder.DoArchive)
            {
                // A failed copy returns false before the delete, so the object stays in place.
                if(!(await AWSS3Helper.CopyDownloadedObjectToArchiveAsync(MessageHandler, folder, filePath.Replace('\\', '/'))))
                {
                    return false;
                }
            }
            return await AWSS3Helper.DeleteDownloadedObjectAsync(MessageHandler, folder, filePath.Replace('\\', '/'));
        }

        public override async Task<Boolean> UploadFileAsync(UploadFolder folder, String filePath)
        {
            return await AWSS3Helper.UploadObjectAsync(MessageHandler, folder, filePath.Replace('\\', '/'));
        }

        public override async Task<List<String>> ListFoldersAsync(TransferFolder transferFolder, String parentFolder)
        {
            // Unlike the file paths, parentFolder is passed on without slash conversion.
            return await AWSS3Helper.ListFoldersAsync(MessageHandler, transferFolder, parentFolder);
        }

        public override async Task<Boolean> CreateFolderAsync(TransferFolder transferFolder, String newFolderPath)
        {
            // Reports success without contacting S3, so callers carry on as though the folder now
            // exists.
            return await Task.FromResult(true);
        }

        public override async Task<FolderStatus> CheckFolderAsync(String folderPath)
        {
            FolderStatus folderStatus = await AWSS3Helper.CheckAccessAsync(MessageHandler, CloudStorageType.S3, folderPath);
            // The message is built only when debug output would be written, so normal runs pay
            // nothing for it.
            if (log.IsDebugEnabled)
            {
                var message = new System.Text.StringBuilder("Folder '");
                message.Append(folderPath).Append("' ");
                // Accessibility is tested first, so Exists and IsWritable are only reported when
                // S3 is reachable. For example, a folder that exists but is not writable gives
                // "Folder 'x' exists and is not writable".
                if (!folderStatus.IsS3Accessible)
                {
                    message.Append("is not accessible because S3 is not accessible");
                }
                else if (folderStatus.Exists)
                {
                    message.Append("exists and is ");
                    if (!folderStatus.IsWritable)
                    {
                        message.Append("not ");
                    }
                    message.Append("writable");
                }
                else
                {
                    message.Append("does not exist");
                }
                // The connection name is logged along with the message, so the entry shows which
                // connection it came from.
                log.Debug(this.MessageHandler.Connection.ConnectionParameters.ConnectionName, message.ToString());
            }
            return folderStatus;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed)
                return;

            disposed = true;

            base.Dispose(disposing);
        }
    }
}
