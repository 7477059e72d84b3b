/*
 * Two-step job that downloads one file of a download folder through the storage handler, then
 * archives it, or deletes it when the folder does not archive. Job.PerformAsync drives the steps.
 * A failed step keeps its step number and sets ErrorMessage, so the same step is retried until the
 * base class's error limit is reached. Success of the archive step marks the job succeeded.
 */
using System;
using System.Threading.Tasks;

using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer
{
    [JobType("Download")]
    public class DownloadJob : Job
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(DownloadJob));

        private const int STEP_DOWNLOAD = 0;
        private const int STEP_ARCHIVE = 1;
        private const int AFTER_FINAL_STEP = 2;

        private static string[] stepNames = new string[]
        {
            "download file",
            "archive file"
        };

        private DownloadFolder downloadFolder;
        private string filePath;
        private IFileTransferHandler handler;
        private string connection;

        public DownloadJob(string conn, string filePath, DownloadFolder downloadFolder, IFileTransferHandler handler)
            : base(conn)
        {
            this.filePath = filePath;
            this.downloadFolder = downloadFolder;
            this.handler = handler;
            // JobQueue rejects a push whose ID is still registered, so folder name plus path, e.g.
            // "in##report.txt", keeps one file from being queued twice.
            ID = downloadFolder.Name + "##" + filePath;
            Name = "DownloadJob-" + filePath;
            this.steps = stepNames;
            this.connection = conn;
        }

        public override async Task<int> ExecuteStepAsync(int stepNumber)
        {
            int nextStep = stepNumber;
            // Cleared first so Job.PerformAsync only sees errors from this step.
            ErrorMessage = string.Empty;

            switch (stepNumber)
            {
                case STEP_DOWNLOAD:
                    if (await DownloadAsync())
                        nextStep = STEP_ARCHIVE;
                    else if (string.IsNullOrEmpty(ErrorMessage))
                        ErrorMessage = string.Format("Failed to download file '{0}'", filePath);
                    break;
                case STEP_ARCHIVE:
                    if (await ArchiveAsync())
                    {
                        nextStep = AFTER_FINAL_STEP;
                        Status = JobStatus.SUCCEEDED;
                    }
                    else if (string.IsNullOrEmpty(ErrorMessage))
                        ErrorMessage = string.Format("Failed to {0} file '{1}'", downloadFolder.DoArchive ? "archive" : "delete", filePath);
                    break;
            }

            return nextStep;
        }

        private async Task<bool> DownloadAsync()
        {
            try
            {
                log.InfoFormat(connection, "Starting download of file '{0}' from download folder '{1}' ({2})", 
                    filePath, downloadFolder.Name, downloadFolder.SourceFolder);
                // Exceptions from the handler become an error message and a false result, so they
                // count as a retryable step failure rather than ending the job.
                return await handler.DownloadFileAsync(downloadFolder, filePath);
            }
            catch (Exception e)
            {
                ErrorMessage = string.Format("Failed to download file '{0}' with exception: {1}", filePath, e.Message);
                return false;
            }
        }

        private async Task<bool> ArchiveAsync()
        {
            try
            {
                log.InfoFormat(connection, "Starting archive of file '{0}' from download folder '{1}' ({2})",
                    filePath, downloadFolder.Name, downloadFolder.SourceFolder);
                return await handler.ArchiveFileAsync(downloadFolder, filePath);
            }
            catch (Exception e)
            {
                ErrorMessage = string.Format("Failed to archive file '{0}' with exception: {1}", filePath, e.Message);
                return false;
            }
        }
    }
}
