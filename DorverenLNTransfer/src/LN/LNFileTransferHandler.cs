/*
 * Moves files between local folders and the LN backend: control requests travel as XML messages
 * through the shared message handler, while file bytes go either through the connection's stream
 * upload and download or through a temporary S3 bucket. A download lists the remote source folder,
 * stages each file in S3 or the backend's download area, fetches it locally and deletes the staged
 * copy, with S3 tried first and the download area used whenever the S3 route returns false.
 * Uploads run the other way: bytes to S3 or a temporary upload area, then a move request into the
 * target folder. Every request passes through ProcessRequestAsync, which turns backend and load
 * errors into FileTransferException or LibraryUnavailableException. Staged copies that could not
 * be deleted are kept in FailedDownloads and retried in the background after a later successful
 * listing.
 */
using Dorveren.LN.Transfer.Utils;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    public class LNFileTransferHandler : AbstractFileTransferHandler
    {
        static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(LNFileTransferHandler));


        /*
         * Members for handling previously failed delete operations for temp files on the server
         */
        private FailedDownloads failures = new FailedDownloads();
        /// <summary>
        /// Holds the task of the most recent background retry; RetryFailedDeletes returns null when
        /// it starts none, so this can be null.
        /// </summary>
        private Task retryTask;
        /// <summary>
        /// Set before a retry task starts and cleared in its finally block, so a listing that
        /// arrives while a retry is still running does not start another one.
        /// </summary>
        private bool retryTaskRunning = false;

        /// <summary>
        /// Constructor for LN file transfer over message broker
        /// </summary>
        /// <param name="connectionConfig">The configuration section for the connection</param>
        public LNFileTransferHandler(XmlNode connectionConfig) : base(connectionConfig)
        {
        }

        public LNFileTransferHandler(LNConnection connection) : base(connection)
        {
        }

        /// <summary>
        /// Returns the backend's list of file paths in the folder's source folder. A missing
        /// backend library is rethrown; any other failure is logged and turned into an empty list,
        /// so the caller just sees nothing to download.
        /// </summary>
        public async override Task<List<string>> GetFilesForDownloadAsync(DownloadFolder folder)
        {
            log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Retrieving files in download folder '{0}'", folder.Name);
            ListAppDataFilesRequest request = new ListAppDataFilesRequest();
            // The backend understands only '/', so Windows separators are swapped before the path
            // is sent.
            request.parent = folder.SourceFolder.Replace('\\', '/');
            // When the archive folder lies inside the source folder, its path relative to the
            // source is excluded so archived files are not listed again. Example: source 'in' and
            // archive 'in\done' give 'done' (Substring from index 2 + 1 = 3). The '/' appended in
            // the check keeps a sibling such as 'in2' from matching.
            if (folder.DoArchive && folder.ArchiveFolder.Replace('\\', '/').StartsWith(request.parent + '/'))
            {
                string excludeFolder = folder.ArchiveFolder.Substring(folder.SourceFolder.Length + 1).Replace('\\', '/');
                request.excludes = new string[] { excludeFolder };
            }

            try
            {
                var response = await ProcessRequestAsync<ListAppDataFilesRequest, ListAppDataFilesResponse>(request);

                // Started after every successful listing and not awaited, so the listing returns
                // at once while old staged copies are retried in parallel.
                retryTask = RetryFailedDeletes();

                // A null array from the backend means the folder has no files.
                if (response.files == null)
                {
                    log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "No files available in download folder '{0}'", folder.Name);
                    return new string[0].ToList();
                }

                log.InfoFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Retrieved {0} files in download folder '{1}'", response.files.Length, folder.Name);
                return response.files.ToList();
            }
            catch (LibraryUnavailableException)
            {
                // Passed up unchanged so callers can tell a missing library apart from ordinary
                // transfer errors.
                throw;
            }
            catch (Exception e)
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Could not retrieve files in download folder '{0}': {1}", folder.Name, e.Message);
                // Rethrowing the e results in the MSMQ messages would end in the ERR-queue and would be processed later again
                return new string[0].ToList();
            }
        }

        /// <summary>
        /// S3 is chosen only when configuration does not forbid it and the backend reports protocol
        /// version 1 or higher, IsMTCloud, and a non-empty temp bucket, key and KMS key ARN; if any
        /// of these is missing the other transfer paths are used.
        /// </summary>
        public bool UseS3()
        {
            if (Dorveren.LN.Transfer.Configuration.Instance.NeverS3())
                return false;

            BackendInfo backendInfo = MessageHandler.BackendInfo;
            return backendInfo.ProtocolVersion >= 1 && backendInfo.IsMTCloud
                && !String.IsNullOrEmpty(backendInfo.TempS3Bucket)
                && !String.IsNullOrEmpty(backendInfo.TempS3Key)
                && !String.IsNullOrEmpty(backendInfo.KMSKeyARN);
        }

        /// <summary>
        /// Writes the file below TargetFolder. The path check and folder creation happen before any
        /// remote call; S3 is tried first when UseS3 allows, and a false from that route falls back
        /// to the download-area route, so one file can be tried both ways.
        /// </summary>
        public async override Task<bool> DownloadFileAsync(DownloadFolder folder, string filePath)
        {
            log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Trying to download file '{0}' in download folder '{1}'", filePath, folder.Name);

            // Rejected before anything is created locally or requested remotely, so a relative
            // path containing '..' cannot place the file outside TargetFolder.
            if (!IsInsideFolder(folder.TargetFolder, filePath))
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "File '{0}' in download folder '{1}' resolves to a location outside the target folder", filePath, folder.Name);
                return false;
            }

            // Ensure that folders exist in target folder
            string downloadFolder = Path.GetDirectoryName(Path.Combine(folder.TargetFolder, filePath));
            // CreateDirectory creates every missing level, e.g. 'a\b\c.txt' needs both 'a' and
            // 'a\b'.
            if (!Directory.Exists(downloadFolder))
            {
                Directory.CreateDirectory(downloadFolder);
            }

            if (UseS3())
            {
                if (await DownloadFileViaS3Async(folder, filePath))
                    return true;
            }

            return await DownloadFileViaBseTmpAsync(folder, filePath);
        }

        /// <summary>
        /// Resolves both paths to absolute form and compares them by case-insensitive prefix. The
        /// separator appended to the base stops a sibling like 'C:\out2' from passing as inside
        /// 'C:\out'. Example: base 'C:\out' and relative '..\x.txt' resolve to 'C:\x.txt', which
        /// does not start with 'C:\out\', so the result is false. An empty or null base is treated
        /// as the current directory on both sides.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string relativePath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseFolder ?? string.Empty, relativePath));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Asks the backend to copy the file into its download area, streams that copy to disk,
        /// then deletes the copy. Any failure before the delete returns false; a failed delete
        /// alone does not change the result but is recorded so the next attempt for the same file
        /// and folder clears it first.
        /// </summary>
        private async Task<bool> DownloadFileViaBseTmpAsync(DownloadFolder folder, string filePath)
        {
            bool result = true;

            // Check for old tempFile -- if still present, try repeating the steps. 
            string oldTempFile = failures.TempFile(folder, filePath);
            // A staged copy from an earlier attempt must be removed before staging a new one; if
            // it still cannot be deleted, this download is skipped and the record kept for the
            // next try.
            if (oldTempFile != null)
            {
                log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Old temp file '{0}' is still present for '{1}'", oldTempFile, filePath);
                if (await DeleteFileFromDownloadAreaAsync(oldTempFile))
                {
                    log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Old temp file '{0}' has been removed now", oldTempFile);
                    // The record is dropped only after its delete has succeeded.
                    failures.RemoveByKey(folder, filePath);
                }
                else
                {
                    log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Skipping repeated download for file '{0}' because of failure to remove '{1}' from download area", filePath, oldTempFile);
                    return false;
                }
            }


            // First copy the file to the download directory
            CopyAppDataFileToDownloadRequest copyAppDataFileRequest = new CopyAppDataFileToDownloadRequest();
            // For a DownloadFolder, CreateLNPath roots the path at SourceFolder.
            copyAppDataFileRequest.file = CreateLNPath(folder, filePath);
            string remoteSourceFile;
            try
            {
                var response = await ProcessRequestAsync<CopyAppDataFileToDownloadRequest, CopyAppDataFileToDownloadResponse>(copyAppDataFileRequest);
                // The backend chooses the name of the copy; this name is the only handle for both
                // the download and the later delete.
                remoteSourceFile = response.file;
            }
            catch (Exception e)
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "File '{0}' could not be copied to download area in LN: {1}", filePath, e.Message);
                return false;
            }

            // Then download the actual file to the harddrive
            string localTargetFile = Path.Combine(folder.TargetFolder, filePath);
            // Without overwrite, the path returned by FileHelper replaces the intended target, so
            // an existing local file is left untouched.
            if (!folder.DoOverwrite)
            {
                localTargetFile = FileHelper.CreateUniqueEmptyFile(localTargetFile);
            }

            if (!await DownloadUsingLNWebClientAsync(remoteSourceFile, localTargetFile))
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to download file '{0}' from download area", remoteSourceFile);
                result = false;
            }

            // Runs even after a failed download so the staged copy is removed either way; if the
            // delete fails, the copy is recorded under the file path and folder name.
            if (!await DeleteFileFromDownloadAreaAsync(remoteSourceFile))
            {
                failures.Add(folder, filePath, remoteSourceFile);
            }

            return result;
        }

        /// <summary>
        /// Perform download of object from S3 via temporary bucket.
        /// </summary>
        /// <param name="folder">The configuration of the folder</param>
        /// <param name="filePath">The file path relative to the folder</param>
        private async Task<bool> DownloadFileViaS3Async(DownloadFolder folder, string filePath)
        {
            try
            {
                log.Debug(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Copy to S3 started for " + filePath);
                CopyAppDataFileToS3Request copyAppDataFileRequest = new CopyAppDataFileToS3Request()
                {
                    file = Path.Combine(folder.SourceFolder, filePath).Replace('\\', '/'),
                };
                // The response carries nothing; only a thrown error matters here.
                await ProcessRequestAsync<CopyAppDataFileToS3Request, CopyAppDataFileToS3Response>(copyAppDataFileRequest);
                log.Debug(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Copy to S3 finished for " + filePath);
            }
            catch (Exception e)
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Copying file from LN to S3 failed: {0}", e.GetAllMessages());
                return false;
            }


            try
            {
                log.Debug(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Download from S3 started for " + filePath);
                // A false from the helper is handled like an exception: the method returns false
                // and the caller falls back.
                if (!await AWSS3Helper.DownloadTempObjectAsync(MessageHandler, folder, filePath))
                {
                    log.Debug(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Download from S3 failed for " + filePath);
                    return false;
                }
                log.Debug(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Download from S3 finished for " + filePath);
            }
            catch (Exception e)
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Downloading file from S3 failed: {0}", e.GetAllMessages());
                return false;
            }

            // The file is already local at this point, so a failed delete from S3 is only logged
            // and the method still returns true.
            try
            {
                log.Debug(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Delete from S3 started for " + filePath);
                await AWSS3Helper.DeleteDownloadedTempObjectAsync(MessageHandler, folder, filePath);

                log.Debug(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Delete from S3 finished for " + filePath);
            }
            catch (Exception e)
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to remove temp file from S3: {0}", e.GetAllMessages());
            }

            return true;
        }

        //For uplods we'll have to do the job comming back; for downloads we can initiate this so we'll know in a better way
        public async override Task<bool> ArchiveFileAsync(DownloadFolder folder, String filePath)
        {
            // Chooses between the app-data and the S3 archive request from BackendInfo; both
            // variants build src and target the same way.
            if (MessageHandler.BackendInfo.ArchiveInAppData())
            {
                var request = new MoveDownloadToAppDataArchiveRequest();
                request.src = CreateLNPath(folder, filePath);
                // When DoArchive is off, target stays null and the request stands for a delete, as
                // the error log wording shows.
                if (folder.DoArchive)
                {
                    request.target = Path.Combine(folder.ArchiveFolder, filePath).Replace('\\', '/');
                }
                try
                {
                    await ProcessRequestAsync<MoveDownloadToAppDataArchiveRequest, MoveDownloadToAppDataArchiveResponse>(request);
                }
                catch (Exception e)
                {
                    log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to {0} file '{1}': {2}", folder.DoArchive ? "archive" : "delete", filePath, e.Message);
                    return false;
                }
            }
            else
            {
                var request = new MoveDownloadToS3ArchiveRequest();
                request.src = CreateLNPath(folder, filePath);
                if (folder.DoArchive)
                {
                    request.target = Path.Combine(folder.ArchiveFolder, filePath).Replace('\\', '/');
                }
                try
                {
                    await ProcessRequestAsync<MoveDownloadToS3ArchiveRequest, MoveDownloadToS3ArchiveResponse>(request);
                }
                catch (Exception e)
                {
                    log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to {0} file '{1}': {2}", folder.DoArchive ? "archive" : "delete", filePath, e.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the backend accepted the delete. A null or empty name returns
        /// false without sending anything, and errors are logged as warnings rather than thrown.
        /// </summary>
        private async Task<bool> DeleteFileFromDownloadAreaAsync(string fileName)
        {
            if (!String.IsNullOrEmpty(fileName))
            {
                DeleteFileFromDownloadRequest deleteFileFromDownloadRequest = new DeleteFileFromDownloadRequest();
                deleteFileFromDownloadRequest.file = fileName;
                try
                {
                    await ProcessRequestAsync<DeleteFileFromDownloadRequest, DeleteFileFromDownloadResponse>(deleteFileFromDownloadRequest);
                    return true;
                }
                catch (Exception e)
                {
                    log.WarnFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Failed to remove file '{0}' from download area.  {1}: {2}", fileName, e.GetType().Name, e.GetAllMessages());
                }
            }
            return false;
        }

        /// <summary>
        /// Starts a background pass over the recorded staged copies unless the flag shows one
        /// running or nothing is recorded, in which case it returns null.
        /// </summary>
        private Task RetryFailedDeletes()
        {
            if (retryTaskRunning || failures.Empty)
                return null;

            retryTaskRunning = true;
            return Task.Run(() =>
            {
                log.Debug(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Running task for retrying previously failed deletions of tmp files");

                // Successful names are removed in the finally block, so files deleted before an
                // exception are still dropped from the record.
                List<string> successList = new List<string>();
                try
                {
                    foreach (var file in failures.ValueIterator())
                    {
                        // Each delete is awaited synchronously with Result on this pool thread, so
                        // the deletes run one after another.
                        if (DeleteFileFromDownloadAreaAsync(file).Result)
                        {
                            successList.Add(file);
                            log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Retry succeeded -- file '{0}' has been removed", file);
                        }
                        else
                        {
                            log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Retry failed -- file '{0}' could not be removed", file);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "{0} when retrying failed deletions: {1}", e.GetType().Name, e.GetAllMessages());
                }
                finally
                {
                    foreach (string success in successList)
                    {
                        failures.RemoveByValue(success);
                    }
                    log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "{0} failed deletion(s) remaining.", failures.Count);
                    // Cleared in finally so an exception never keeps later listings from starting
                    // a new retry.
                    retryTaskRunning = false;
                }
            });
        }

        /// <summary>
        /// Creates or truncates the local file and streams the remote file into it; errors are
        /// logged with the innermost exception and reported as false rather than thrown.
        /// </summary>
        private async Task<bool> DownloadUsingLNWebClientAsync(string remoteSourceFile, string localTargetFile)
        {
            log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Downloading remote file '{0}' to '{1}'", remoteSourceFile, localTargetFile);

            using (Stream output = new FileStream(localTargetFile, FileMode.Create, FileAccess.Write))
            {
                try
                {
                    await MessageHandler.Connection.DownloadToStreamAsync(remoteSourceFile, output);
                }
                catch (Exception e)
                {
                    // GetBaseException unwraps to the innermost exception so the log shows the
                    // root cause's type and message.
                    Exception b = e.GetBaseException();
                    log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Downloading file '{0}' to '{1}' failed with {2} - {3}", remoteSourceFile, localTargetFile, b.GetType().Name, b.Message);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Enforces the backend's upload limit, then tries S3 for non-empty files and falls back to
        /// the temp-upload route; zero-length files and failed S3 attempts always use that route.
        /// </summary>
        public async override Task<bool> UploadFileAsync(UploadFolder folder, String filePath)
        {
            string localSourceFile = Path.Combine(folder.SourceFolder, filePath);

            // FileInfo.Length throws if the file does not exist, before any logging or remote
            // call.
            var fileInfo = new FileInfo(localSourceFile);
            if (MessageHandler.BackendInfo.UploadLimit != null)
            {
                long maxSize = MessageHandler.BackendInfo.UploadLimitBytes;
                // A limit of zero or less is not applied. Example: UploadLimitBytes 1000 and a
                // 1001-byte file return false before any transfer.
                if (maxSize > 0 && fileInfo.Length > maxSize)
                {
                    log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "File {0} exceeds the maximum size ({1}) for upload", localSourceFile, maxSize);
                    return false;
                }
            }

            log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Uploading local file '{0}' from upload folder '{1}'", filePath, folder.Name);
            if (fileInfo.Length > 0 && UseS3())
            {
                if (await UploadFileViaS3Async(folder, filePath))
                    return true;
            }
            return await UploadFileViaBseTmpAsync(folder, filePath);
        }


        /// <summary>
        /// Streams the file to the backend's temporary upload area, which returns the temp name,
        /// then asks the backend to move that temp file to the target path. Each step's failure is
        /// logged and returned as false.
        /// </summary>
        private async Task<bool> UploadFileViaBseTmpAsync(UploadFolder folder, string filePath)
        {
            string localSourceFile = Path.Combine(folder.SourceFolder, filePath);
            string remoteTargetFile = CreateLNPath(folder, filePath);
            string tempFilename;

            try
            {
                tempFilename = await UploadUsingLNWebClientAsync(localSourceFile);
            }
            catch (Exception e)
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Uploading file '{0}' from upload folder '{1}' failed: {2}", filePath, folder.Name, e.GetBaseException().Message);
                return false;
            }

            try
            {
                // Move from temp folder to AppData folder
                MoveUploadToAppDataFolderRequest moveRequest = new MoveUploadToAppDataFolderRequest();
                moveRequest.src = tempFilename;
                moveRequest.target = remoteTargetFile;
                // Same encoding as the S3 move: DoOverwrite true sends 0, false sends 1.
                moveRequest.rename = folder.DoOverwrite ? 0 : 1;
                await ProcessRequestAsync<MoveUploadToAppDataFolderRequest, MoveUploadToAppDataFolderResponse>(moveRequest);
                return true;
            }
            catch (Exception e)
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Moving file '{0}' to '{1}' failed: {2}", tempFilename, remoteTargetFile, e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Perform upload of object to S3 via temporary bucket.
        /// </summary>
        /// <param name="folder">The configuration of the folder</param>
        /// <param name="filePath">The file path relative to the folder</param>
        private async Task<bool> UploadFileViaS3Async(UploadFolder folder, string filePath)
        {
            try
            {
                if (!await AWSS3Helper.UploadTempObjectAsync(MessageHandler, folder, filePath))
                    return false;
            }
            catch (Exception e)
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Uploading file to S3 failed: {0}", e.GetAllMessages());
                return false;
            }

            try
            { // Move it into folder

                // Ask LN to move from the temp folder to the target folder
                var request = new MoveS3ToAppDataFolderRequest()
                {
                    file = Path.Combine(folder.TargetFolder, filePath).Replace('\\', '/'),
                    rename = folder.DoOverwrite ? 0 : 1
                };
                await ProcessRequestAsync<MoveS3ToAppDataFolderRequest, MoveS3ToAppDataFolderResponse>(request);
                return true;
            }
            catch (Exception e)
            {
                log.ErrorFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Copying file from S3 to LN failed: {0}", e.GetAllMessages());
            }

            // Reached only when the move request failed.
            return false;
        }

        /// <summary>
        /// Any stream error is logged and rethrown as FileTransferException with the same text;
        /// UploadFileViaBseTmpAsync catches it and reports false.
        /// </summary>
        private async Task<string> UploadUsingLNWebClientAsync(string localSourceFile)
        {
            using (Stream input = new FileStream(localSourceFile, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    return await MessageHandler.Connection.UploadFromStreamAsync(input);
                }
                catch (Exception e)
                {
                    Exception baseException = e.GetBaseException();
                    string error = String.Format("Uploading file '{0}' failed with {1} - {2}", localSourceFile, baseException.GetType().Name, baseException.Message);
                    log.Error(MessageHandler.Connection.ConnectionParameters.ConnectionName, error);
                    throw new FileTransferException(error);
                }
            }
        }

        /// <summary>
        /// Returns subfolder names below parentFolder, resolved against the transfer folder's
        /// backend root by CreateLNPath. A null array yields an empty list; unlike the file
        /// listing, every failure is thrown as FileTransferException.
        /// </summary>
        public async override Task<List<string>> ListFoldersAsync(TransferFolder transferFolder, string parentFolder)
        {
            log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Listing the subfolders of '{0}'", parentFolder);

            try
            {
                ListAppDataFoldersRequest request = new ListAppDataFoldersRequest();
                request.parent = CreateLNPath(transferFolder, parentFolder);
                var response = await ProcessRequestAsync<ListAppDataFoldersRequest, ListAppDataFoldersResponse>(request);
                if (response.folders == null)
                {
                    log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Found 0 subfolders of '{0}'", parentFolder);
                    return new string[0].ToList();
                }
                log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Found {0} subfolders of '{1}'", response.folders.Length, parentFolder);
                return response.folders.ToList();
            }
            catch (Exception e)
            {
                string error = String.Format("Failed to retrieve subfolders of '{0}': {1}", parentFolder, e.GetBaseException().Message);
                log.Error(MessageHandler.Connection.ConnectionParameters.ConnectionName, error);
                throw new FileTransferException(error);
            }
        }

        /// <summary>
        /// Errors are logged and reported as false rather than thrown.
        /// </summary>
        public async override Task<bool> CreateFolderAsync(TransferFolder transferFolder, string newFolderPath)
        {
            log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Trying to create folder '{0}'", newFolderPath);

            try
            {
                CreateAppDataFolderRequest request = new CreateAppDataFolderRequest();
                request.path = CreateLNPath(transferFolder, newFolderPath);
                await ProcessRequestAsync<CreateAppDataFolderRequest, CreateAppDataFolderResponse>(request);
                return true;
            }
            catch (Exception e)
            {
                string error = String.Format("Failed to create folder '{0}': {1}", newFolderPath, e.GetBaseException().Message);
                log.Error(MessageHandler.Connection.ConnectionParameters.ConnectionName, error);
                return false;
            }
        }

        /// <summary>
        /// Checks S3 reachability first when UseS3 holds, then asks the backend whether the folder
        /// exists and is writable. UseS3 in the result is 1 or 0 to match that choice, and
        /// IsS3Accessible is set only when S3 was checked.
        /// </summary>
        public async override Task<FolderStatus> CheckFolderAsync(string folderPath)
        {
            log.DebugFormat(MessageHandler.Connection.ConnectionParameters.ConnectionName, "Checking status of folder '{0}'", folderPath);
            try
            {
                bool s3Accessible = false;
                bool checkS3 = UseS3();
                if (checkS3)
                {
                    var link = await AWSS3Helper.CheckAccessAsync(MessageHandler, CloudStorageType.LN, "");
                    s3Accessible = link.IsS3Accessible;
                }

                CheckAppDataFolderRequest request = new CheckAppDataFolderRequest();
                // A null folder gives no prefix, so folderPath is sent as given with '/'
                // separators.
                request.path = CreateLNPath(null, folderPath);
                var response = await ProcessRequestAsync<CheckAppDataFolderRequest, CheckAppDataFolderResponse>(request);
                FolderStatus status = new FolderStatus();
                // Only the value 1 maps to true; any other value counts as no.
                status.Exists = response.exists == 1;
                status.IsWritable = response.writable == 1;

                if (checkS3)
                {
                    status.IsS3Accessible = s3Accessible;
                    status.UseS3 = 1;
                }
                else
                {
                    status.UseS3 = 0;
                }

                if (log.IsDebugEnabled)
                {
                    StringBuilder sb = new StringBuilder("Folder '");
                    sb.Append(folderPath).Append("' ");
                    if (status.Exists)
                    {
                        sb.Append("exists and is ");
                        if (!status.IsWritable)
                            sb.Append("not ");
                        sb.Append("writable");
                    }
                    else
                    {
                        sb.Append("does not exist");
                    }

                    // The S3 note appears only when S3 was checked and found unreachable.
                    if (!s3Accessible && checkS3)
                        sb.Append(" -- S3 temp-bucket is not accessible");
                    log.Debug(MessageHandler.Connection.ConnectionParameters.ConnectionName, sb.ToString()); ;
                }

                return status;
            }
            catch (LibraryUnavailableException)
            {
                string error = String.Format("Failed to check folder '{0}' due to missing LN library (old Tools version)", folderPath);
                log.Error(MessageHandler.Connection.ConnectionParameters.ConnectionName, error);
                // Rethrown unchanged so callers can report it separately; any other error becomes
                // FileTransferException.
                throw;
            }
            catch (Exception e)
            {
                string error = String.Format("Failed to check folder '{0}': {1}", folderPath, e.GetBaseException().Message);
                log.Error(MessageHandler.Connection.ConnectionParameters.ConnectionName, error);
                throw new FileTransferException(error);
            }
        }

        /// <summary>
        /// Send a request to the backend, wait for the response and return it
        /// </summary>
        private async Task<V> ProcessRequestAsync<T, V>(T request) where T : LNRequest where V : LNResponse
        {
            // A non-null ErrorMessage becomes a BackendException, which the catch below rewraps
            // like any other error: if the base exception is an InvalidOperationException whose
            // message starts with "can't load dll", LibraryUnavailableException is thrown;
            // otherwise FileTransferException is thrown with the base exception's message and the
            // base exception as inner.
            try
            {
                var response = await MessageHandler.SendFileTransferMessageAsync<T, V>(request);
                if (response.ErrorMessage != null)
                {
                    throw new BackendException(response.ErrorMessage);
                }

                return response;
            }
            catch (Exception e)
            {
                Exception baseException = e.GetBaseException();
                string message = baseException.Message;
                if (baseException is InvalidOperationException && message.StartsWith("can't load dll"))
                {
                    // The user probably needs to download and install a newer version of Tools
                    throw new LibraryUnavailableException();
                }
                throw new FileTransferException(message, baseException);
            }
        }

        /// <summary>
        /// Swaps Windows-style '\' to '/' since LN only understands '/'
        /// </summary>
        private string CreateLNPath(TransferFolder folder, String relativePath)
        {
            // Upload folders are rooted at TargetFolder and download folders at SourceFolder, the
            // backend side of each direction; any other folder, or null, gets no prefix. Example:
            // a DownloadFolder with SourceFolder 'in' and 'a\b.txt' gives 'in/a/b.txt'.
            string prefix = string.Empty;
            if (folder is UploadFolder)
                prefix = folder.TargetFolder;
            if (folder is DownloadFolder)
                prefix = folder.SourceFolder;


            return Path.Combine(prefix, relativePath).Replace('\\', '/');
        }
    }

    /// <summary>
    /// Thrown by ProcessRequestAsync when the backend returns an error message; it is caught and
    /// rewrapped there, so callers receive a FileTransferException instead.
    /// </summary>
    [Serializable]
    public class BackendException : FileTransferException
    {

        public BackendException(String message)
            : base(message)
        {
        }

    }

    /// <summary>
    /// Thrown by ProcessRequestAsync when the backend reports it could not load a DLL;
    /// GetFilesForDownloadAsync and CheckFolderAsync let it propagate unwrapped.
    /// </summary>
    [Serializable]
    public class LibraryUnavailableException : FileTransferException
    {

        public LibraryUnavailableException()
            : base("Library 'ttdllsvcfilexf' not available")
        {
        }
    }

    /// <summary>
    /// Backed by a ConcurrentDictionary so the download path and the background retry task can use
    /// it at the same time.
    /// </summary>
    public class FailedDownloads
    {
        /*
         * The dict maps from message-key to tmp-file-name.
         * Message-key is the combination of file path and folder name, to be able to retry
         * if a file is downloaded multple times.
         * 
         * Note that it is not possible to look up by value (file-name), so we'll search the values when 
         * we want to remove the key that belongs to the file-name.
         * 
         * This data structure will quickly degenerate to O(n) looks up when there are a lot of 
         * files that can't be deleted, and a large number of keys for the same value (not the
         * scenario described here).
         * If performance is an issue, we may want to also use a reverse dict from value to key
         */
        private ConcurrentDictionary<string, string> entries = new ConcurrentDictionary<string, string>();

        public bool Empty => entries.IsEmpty;
        public int Count => entries.Count;

        public void Add(DownloadFolder folder, string filePath, string tempFileName)
        {
            // TryAdd keeps the first name when the key is already recorded; a later name for the
            // same key is not stored.
            entries.TryAdd(Key(folder, filePath), tempFileName);
        }

        public void RemoveByKey(DownloadFolder folder, string filePath)
        {
            entries.TryRemove(Key(folder, filePath), out _);
        }

        public void RemoveByValue(string tempFileName)
        {
            try
            {
                // First throws when no value matches, and the empty catch turns that into a no-op.
                // If several keys share the name, only the first match is removed.
                var entry = entries.First(x => tempFileName.Equals(x.Value));
                entries.TryRemove(entry.Key, out _);
            }
            catch { }
        }

        public string TempFile(DownloadFolder folder, string filePath)
        {
            if (entries.TryGetValue(Key(folder, filePath), out string tempFileName))
                return tempFileName;

            return null;
        }
        
        public IEnumerable<string> ValueIterator()
        {
            // ConcurrentDictionary.Values returns a snapshot, so the retry loop sees a fixed set
            // while entries are added or removed.
            return entries.Values;
        }

        private string Key(DownloadFolder folder, string filePath)
        {
            // Example: file 'a/b.txt' in folder 'Orders' gives the key 'a/b.txt|Orders'.
            return filePath + '|' + folder.Name;
        }
    }
}
