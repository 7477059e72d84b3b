using System;
using System.IO;
using System.Threading.Tasks;

using Dorveren.LN.Transfer.Utils;


namespace Dorveren.LN.Transfer
{
	/// <summary>
	/// This job either uploads a file to an external cloud service
	/// or writes a file to a regular network folder.
	/// </summary>
	[JobType("Upload")]
	public class UploadJob : Job
	{
		private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(UploadJob));

		private static String[] stepNames = { "upload file", "archive file" };
		private const int STEP_UPLOAD = 0;
		private const int STEP_ARCHIVE = 1;
		private const int AFTER_FINAL_STEP = 2;

		private UploadFolder uploadFolder;
		private String filePath;
		IFileTransferHandler handler;

		/// <summary>
		/// Initial constructor
		/// </summary>
		/// <param name="conn">Name of the connection</param>
		/// <param name="filePath">Filename</param>
		/// <param name="uploadFolder">User settings for the upload folder</param>
		/// <param name="handler">Handler that performs the transfer</param>
		public UploadJob(String conn, String filePath, UploadFolder uploadFolder, IFileTransferHandler handler) : base(conn)
		{
			this.filePath = filePath;
			this.uploadFolder = uploadFolder;
			this.handler = handler;
			// The ID combines folder name and file path, e.g. "in##a.pdf", so the same file name
			// in two folders gives distinct jobs.
			this.ID = uploadFolder.Name + "##" + filePath;
			this.Name = "UploadJob-" + filePath;
			this.steps = stepNames;
		}

		/// <summary>
		/// Execute step by number, set number of next step and return;
		/// when errors occur, the step number stays unchanged.
		/// </summary>
		/// <param name="stepNumber">Task to get executed</param>
		/// <returns>The step number to be executed next</returns>
		public override async Task<int> ExecuteStepAsync(int stepNumber)
		{
			// Starting from the current step means a failed step returns its own number and is
			// retried on the next call.
			int nextStep = stepNumber;
			// Cleared per step so a message only describes the step just run.
			this.ErrorMessage = String.Empty;
			switch (stepNumber) {
				case STEP_UPLOAD:
					if (await UploadAsync()) {
						nextStep = STEP_ARCHIVE;
					} else if (String.IsNullOrEmpty(this.ErrorMessage)) {
						this.ErrorMessage = String.Format("Failed to upload file '{0}'", this.filePath);
					}
					break;
				case STEP_ARCHIVE:
					if (await ArchiveAsync()) {
						nextStep = AFTER_FINAL_STEP;
						// Only the archive step marks success; AFTER_FINAL_STEP lies beyond
						// stepNames.
						this.Status = JobStatus.SUCCEEDED;
					} else {
						// ArchiveAsync always returns true, so the only failure path here is an
						// exception escaping MoveLocalFileToArchive.
						this.ErrorMessage = String.Format("Failed to {0} file '{1}'", uploadFolder.DoArchive ? "archive" : "delete", this.filePath);
					}
					break;
			}
			return nextStep;
		}

		private async Task<bool> UploadAsync()
		{
			try {
				UploadJob.log.InfoFormat(ConnectionId(), "Starting upload of file '{0}' to upload folder '{1}' ({2})", this.filePath, this.uploadFolder.Name, this.uploadFolder.TargetFolder);
				return await this.handler.UploadFileAsync(this.uploadFolder, this.filePath);
			} catch (Exception e) {
				// The caller keeps this message in place of its generic one.
				ErrorMessage = String.Format("Failed to upload file '{0}' with exception: {1}", filePath, e.Message);
				return false;
			}
		}

		private Task<bool> ArchiveAsync()
		{
			return Task.Run(() => {
				MoveLocalFileToArchive(this.uploadFolder, this.filePath);
				// Archive and delete errors are caught and logged inside MoveLocalFileToArchive,
				// so this step reports success even when the source file remains.
				return true;
			});
		}

		private void MoveLocalFileToArchive(UploadFolder folder, String filePath)
		{
			// filePath is relative to SourceFolder; the same relative path is reused under
			// ArchiveFolder, keeping subfolders.
			String sourcePath = Path.Combine(folder.SourceFolder, filePath);

			// Archive the file if wanted, otherwise delete the source file in any case.
			if (folder.DoArchive) {
				UploadJob.log.DebugFormat(ConnectionId(), "Archiving file '{0}' in upload folder '{1}'", filePath, folder.Name);
				String archivePath = Path.Combine(folder.ArchiveFolder, filePath);

				// If the file exists in the archive, we have to delete it first
				if (File.Exists(archivePath)) {
					try {
						// File.Move throws if the target exists, so an old archive copy is removed
						// first; if removal fails the move below fails too.
						File.Delete(archivePath);
					} catch {
						UploadJob.log.WarnFormat(ConnectionId(), "Failed to delete old version of archive file '{0}'", archivePath);
					}
				}
				try {
					// Ensure that target directory exists
					Directory.CreateDirectory(Path.GetDirectoryName(archivePath));
					File.Move(sourcePath, archivePath);
				} catch (Exception e) {
					// Hiding the file when it cannot be moved or deleted marks it for manual
					// handling.
					if (HideFile(sourcePath)) {
						UploadJob.log.ErrorFormat(ConnectionId(), "File '{0}' has been set to 'hidden'. Please move to archive manually.", filePath);
					} else {
						UploadJob.log.ErrorFormat(ConnectionId(), "Failed to archive file '{0}' in upload folder '{1}': {2}", filePath, folder.Name, e.Message);
					}
				}
			} else {
				UploadJob.log.DebugFormat(ConnectionId(), "Deleting file '{0}' in upload folder '{1}'", filePath, folder.Name);

				try {
					File.Delete(sourcePath);
				} catch (Exception e) {
					if (HideFile(sourcePath)) {
						UploadJob.log.ErrorFormat(ConnectionId(), "File '{0}' has been set to 'hidden'. Please remove manually.", filePath);
					} else {
						UploadJob.log.ErrorFormat(ConnectionId(), "Failed to delete file '{0}' in upload folder '{1}': {2}", filePath, folder.Name, e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Adds the Hidden attribute while keeping existing attributes; returns false instead of
		/// throwing if the file cannot be accessed.
		/// </summary>
		private bool HideFile(String filePath)
		{
			try {
				File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.Hidden);
				return true;
			} catch {
				return false;
			}
		}
	}
}
