using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// Base for ERP file transfer handlers. The message handler is fetched or built on first use
    /// and disposed with this object.
    /// </summary>
    public abstract class AbstractFileTransferHandler : IFileTransferHandler, IDisposable
    {
        private LNMessageHandler messageHandler;
        private bool disposed = false;

        public XmlNode Configuration { get; set; }
        public LNMessageHandler MessageHandler
        {
            get
            {
                // Fetched from the cache only on first read. A handler built from a connection
                // already holds one, so it never reaches the cache while the field is set.
                if (messageHandler == null)
                {
                    messageHandler = LNMessageHandlerCache.Get(Configuration);
                }
                return messageHandler;
            }
            // Replaces the held handler without disposing the previous one; the new one is
            // disposed with this object.
            set { messageHandler = value; }
        }

        public AbstractFileTransferHandler(XmlNode connectionConfig)
        {
            Configuration = connectionConfig;
        }

        /// <summary>
        /// Configuration stays null here, so the cache lookup has no configuration to use.
        /// </summary>
        public AbstractFileTransferHandler(LNConnection connection)
        {
            messageHandler = new LNMessageHandler(connection);
        }

        public void Dispose()
        {
            Dispose(true);
            // Part of the standard dispose pattern, so a finalizer in a derived class is skipped
            // after an explicit dispose.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (disposed) return;

            // Managed objects are touched only when called from Dispose(), never from a finalizer.
            if (disposing)
            {
                if (messageHandler != null)
                {
                    messageHandler.Dispose();
                    // Clearing the field means a later read of MessageHandler goes back to the
                    // cache.
                    messageHandler = null;
                }
            }

            disposed = true;
        }

        /// <summary>
        /// Retrieves a list of files available for download on the specified folder.
        /// </summary>
        /// <param name="folder">Folder entry to check</param>
        /// <returns>
        /// A List containing the paths of files that are available for download.
        /// </returns>
        public abstract Task<List<string>> GetFilesForDownloadAsync(DownloadFolder folder);

        /// <summary>
        /// Downloads a specified file from the given download folder.
        /// </summary>
        /// <param name="folder">Folder configuration where we want to download from</param>
        /// <param name="filePath">Path to the file being downloaded</param>
        /// <returns><c>true</c> if the file is successfully downloaded; otherwise, <c>false</c>.</returns>
        public abstract Task<bool> DownloadFileAsync(DownloadFolder folder, string filePath);

        /// <summary>
        /// Uploads a file to the specified folder entity.
        /// </summary>
        /// <param name="folder">Upload Folder Entity</param>
        /// <param name="filePath">File path to upload</param>
        /// <returns>true if file uploaded successfully</returns>
        public abstract Task<bool> UploadFileAsync(UploadFolder folder, string filePath);

        /// <summary>
        /// Lists folders starting from the parent folder of the given folder entity.
        /// </summary>
        /// <param name="transferFolder">Folder Entity to check</param>
        /// <param name="parentFolder">Parent Folder to start from</param>
        /// <returns>A List of string representing the folder paths</returns>
        public abstract Task<List<string>> ListFoldersAsync(TransferFolder transferFolder, string parentFolder);

        /// <summary>
        /// Creates a new folder on the specified Folder entity.
        /// </summary>
        /// <param name="transferFolder">Base Folder entity</param>
        /// <param name="newFolderPath">Folder path to be created</param>
        /// <returns>true if the folder was created, otherwise false</returns>
        public abstract Task<bool> CreateFolderAsync(TransferFolder transferFolder, string newFolderPath);

        /// <summary>
        /// Checks if a given folder path is accessible.
        /// </summary>
        /// <param name="folderPath">Folder Path to check</param>
        /// <returns>The status of the folder.</returns>
        public abstract Task<FolderStatus> CheckFolderAsync(string folderPath);

        /// <summary>
        /// Archives a file using the archive settings of the specified folder.
        /// </summary>
        /// <param name="folder">Folder configuration containing the archive settings.</param>
        /// <param name="filePath">The full path of the file to be archived.</param>
        /// <returns>Returns <c>true</c> if the file is successfully archived; otherwise, returns <c>false</c>.</returns>
        public abstract Task<bool> ArchiveFileAsync(DownloadFolder folder, string filePath);

    }
}
