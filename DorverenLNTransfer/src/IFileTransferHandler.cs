/*
 * Declares the asynchronous contract for a file transfer back end: listing and downloading files
 * from a download folder, uploading into an upload folder, listing, creating and checking folders,
 * and archiving downloaded files. Each implementation holds an XML configuration node and is
 * disposable.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading.Tasks;

namespace Dorveren.LN.Transfer
{
    public interface IFileTransferHandler : IDisposable
    {
        XmlNode Configuration { get; set; }

        Task<List<string>> GetFilesForDownloadAsync(DownloadFolder folder);

        Task<bool> DownloadFileAsync(DownloadFolder folder, string filePath);

        Task<bool> UploadFileAsync(UploadFolder folder, string filePath);
        Task<List<string>> ListFoldersAsync(TransferFolder transferFolder, string parentFolder);

        Task<bool> CreateFolderAsync(TransferFolder transferFolder, string newFolderPath);

        Task<FolderStatus> CheckFolderAsync(string folderPath);

        Task<bool> ArchiveFileAsync(DownloadFolder folder, string filePath);
    }
}
