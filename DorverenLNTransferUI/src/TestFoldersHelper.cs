/*
 * Checks the source, target and archive folders of a transfer, for an upload or a download, and
 * reports each folder's state in a CompoundResult. One of two factories builds the helper and
 * fixes the direction. ShowTestFoldersDialog hands the helper to a TestFoldersDialog, and
 * ValidateFolders runs on a BackgroundWorker. ValidateFolders first runs offline path checks, then
 * asks a QueryClient only about folders still left open. Each folder's outcome lives in an
 * AnalysisResult whose setters mark it complete, and that flag is how offline failures and query
 * errors stop later checks for that folder. In an upload the source and archive are local and the
 * target is remote; in a download this is reversed.
 */
using System;

using System.IO;

using System.Windows.Forms;
using System.ComponentModel;
using Dorveren.LN.Transfer.UI.Properties;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace Dorveren.LN.Transfer.UI
{
    /// <summary>
    /// Holds one set of folder settings and the CompoundResult that ValidateFolders fills. results
    /// is created once in the constructor and never reset, so a second ValidateFolders call starts
    /// from the outcomes of the first and skips every folder already marked complete.
    /// </summary>
    public class TestFoldersHelper
    {
        /// <summary>
        /// True when files go from a local source to remote storage. Decides which folders are
        /// checked as local paths and which as remote ones.
        /// </summary>
        private bool isUpload;

        private string sourceFolder;
        private string targetFolder;
        private string archiveFolder;
        private LNConnectionData connectionData;
        private CompoundResult results;
        /// <summary>
        /// When false, an empty archive folder is accepted and reported as not used.
        /// </summary>
        private bool needArchive;
        /// <summary>
        /// Picks LN or S3 rules for remote path checks and the storage used for remote folder
        /// queries, except for the download archive, which ValidateFolders decides separately.
        /// </summary>
        private CloudStorageType storageType;

        /// <summary>
        /// Matches one or more segments of S3-safe characters joined by single slashes, so
        /// 'in/done' passes while '/in', 'in/' and 'in//x' fail.
        /// </summary>
        private const string LEGAL_S3_PATH_REGEX = @"^[0-9a-zA-Z!_.*'()-]+(/[0-9a-zA-Z!_.*'()-]+)*$";

        private TestFoldersHelper(bool isUpload, string source, string target, string archive, LNConnectionData connData, bool needArchive, CloudStorageType storageType)
        {
            this.isUpload = isUpload;
            this.sourceFolder = source;
            this.targetFolder = target;
            this.archiveFolder = archive;
            this.connectionData = connData;
            this.results = new CompoundResult();
            this.needArchive = needArchive;
            this.storageType = storageType;
        }

        /// <summary>
        /// Download direction: source and archive are treated as remote, target as local.
        /// </summary>
        public static TestFoldersHelper getHelperForDownload(string source, string target, string archive, LNConnectionData connData, bool needArchive, CloudStorageType storageType)
        {
            return new TestFoldersHelper(false, source, target, archive, connData, needArchive, storageType);
        }

        /// <summary>
        /// Upload direction: source and archive are treated as local, target as remote.
        /// </summary>
        public static TestFoldersHelper getHelperForUpload(string source, string target, string archive, LNConnectionData connData, bool needArchive, CloudStorageType storageType)
        {
            return new TestFoldersHelper(true, source, target, archive, connData, needArchive, storageType);
        }

        /// <summary>
        /// Shows the dialog modally with this helper. An exception from the dialog is only traced,
        /// and the dialog is disposed in either case.
        /// </summary>
        internal void ShowTestFoldersDialog()
        {
            TestFoldersDialog dialog = new TestFoldersDialog(this);
            try
            {
                dialog.ShowDialog();
            }
            catch (Exception e)
            {
                Trace.TraceError("Unexpected exception during 'Test Folders': {0}", e.Message);
            }
            dialog.Dispose();
        }

        /// <summary>
        /// Reports progress at 10, 40, 70 and 100 percent and passes the same CompoundResult each
        /// time. Any offline check that fails sets IsOK or Message, which marks that result
        /// complete, so the later local or remote query for that folder is skipped.
        /// </summary>
        internal CompoundResult ValidateFolders(BackgroundWorker worker)
        {
            #region pre-validation, don't contact LN

            // For each folder the checks run in order and stop at the first failure: missing path,
            // '..' segments, then a local or remote syntax check chosen by direction.
            if (string.IsNullOrEmpty(sourceFolder))
            {
                results.SourceResult.IsOK = false;
                results.SourceResult.Message = Resources.TestFolderStatus_notSpecified;
            }
            else if (ContainsIllegalSegments(sourceFolder))
            {
                results.SourceResult.IsOK = false;
                results.SourceResult.Message = Resources.TestFolderStatus_illegalPath;
            }
            else if (isUpload && !IsValidLocalPath(sourceFolder))
            {
                results.SourceResult.IsOK = false;
                results.SourceResult.Message = Resources.TestFolderStatus_invalidLocalPath;
            }
            else if (!isUpload && !IsValidRemotePath(sourceFolder, storageType))
            {
                results.SourceResult.IsOK = false;
                // The message names the storage whose rules the path broke.
                results.SourceResult.Message = storageType == CloudStorageType.LN ? Resources.TestFolderStatus_invalidLnPath : Resources.TestFolderStatus_invalidS3Path;
            }

            if (string.IsNullOrEmpty(targetFolder))
            {
                results.TargetResult.IsOK = false;
                results.TargetResult.Message = Resources.TestFolderStatus_notSpecified;
            }
            else if (ContainsIllegalSegments(targetFolder))
            {
                results.TargetResult.IsOK = false;
                results.TargetResult.Message = Resources.TestFolderStatus_illegalPath;
            }
            else if (isUpload && !IsValidRemotePath(targetFolder, storageType))
            {
                results.TargetResult.IsOK = false;
                results.TargetResult.Message = storageType == CloudStorageType.LN ? Resources.TestFolderStatus_invalidLnPath : Resources.TestFolderStatus_invalidS3Path;
            }
            else if (!isUpload && !IsValidLocalPath(targetFolder))
            {
                results.TargetResult.IsOK = false;
                results.TargetResult.Message = Resources.TestFolderStatus_invalidLocalPath;
            }

            // An empty archive fails only when archiving is required. Otherwise it is marked OK
            // with the not-used message, which also completes it, so no query is made for it.
            if (string.IsNullOrEmpty(archiveFolder))
            {
                if (needArchive)
                {
                    results.ArchiveResult.IsOK = false;
                    results.ArchiveResult.Message = Resources.TestFolderStatus_notSpecified;
                }
                else
                {
                    results.ArchiveResult.IsOK = true;
                    results.ArchiveResult.Message = Resources.TestFolderStatus_notUsed;
                }
            }
            else if (ContainsIllegalSegments(archiveFolder))
            {
                results.ArchiveResult.IsOK = false;
                results.ArchiveResult.Message = Resources.TestFolderStatus_illegalPath;
            }
            else if (!string.IsNullOrEmpty(sourceFolder) && archiveFolder.TrimEnd('\\').Equals(sourceFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                // Archive and source are compared case-insensitively after trailing backslashes
                // are trimmed, so 'C:\Data\' and 'c:\data' count as the same folder and are
                // rejected.
                results.ArchiveResult.IsOK = false;
                results.ArchiveResult.Message = Resources.TestFolderStatus_wrongArchive;
            }
            else if (isUpload && !IsValidLocalPath(archiveFolder))
            {
                results.ArchiveResult.IsOK = false;
                results.ArchiveResult.Message = Resources.TestFolderStatus_invalidLocalPath;
            }
            else if (!isUpload && !IsValidRemotePath(archiveFolder, storageType))
            {
                results.ArchiveResult.IsOK = false;
                results.ArchiveResult.Message = storageType == CloudStorageType.LN ? Resources.TestFolderStatus_invalidLnPath : Resources.TestFolderStatus_invalidS3Path;
            }

            #endregion

            // Reports the offline outcome before any QueryClient call is made.
            worker.ReportProgress(10, results);

            // One client serves every query of the run and is disposed at the end.
            using (QueryClient client = new QueryClient())
            {

                // Upload: source and archive are local folders checked with CheckFolder; the
                // target is remote and is checked with the chosen storage type.
                if (isUpload)
                {
                    // Upload files from Source, archive in Archive, upload to Target

                    #region Source

                    if (!results.SourceResult.AnalysisComplete)
                    {
                        try
                        {
                            FolderStatus status = client.CheckFolder(sourceFolder);
                            results.SourceResult.Update(status);
                        }
                        catch (Exception)
                        {
                            // Setting only Message leaves IsOK false but marks the result
                            // complete, so the folder shows as failed with the unavailable text.
                            results.SourceResult.Message = Resources.TestFileShare_unavailable;
                        }
                    }

                    #endregion

                    worker.ReportProgress(40, results);

                    #region Archive

                    if (!results.ArchiveResult.AnalysisComplete)
                    {
                        try
                        {
                            FolderStatus status = client.CheckFolder(archiveFolder);

                            results.ArchiveResult.Update(status);
                        }
                        catch (Exception)
                        {
                            results.ArchiveResult.Message = Resources.TestFileShare_unavailable;
                        }
                    }

                    #endregion

                    worker.ReportProgress(70, results);

                    #region Target

                    if (!results.TargetResult.AnalysisComplete)
                    {
                        try
                        {
                            FolderStatus status = client.CheckRemoteFolder(this.connectionData, targetFolder, this.storageType);

                            results.TargetResult.Update(status);
                        }
                        catch (Exception)
                        {
                            results.TargetResult.Message = Resources.TestFileShare_unavailable;
                        }
                    }

                    #endregion

                    worker.ReportProgress(100, results);
                }
                else
                {
                    // Download file from Source, archive in Archive, save in Target

                    #region Target

                    if (!results.TargetResult.AnalysisComplete)
                    {
                        try
                        {
                            // Download: the local target is checked first, then the remote source,
                            // then the remote archive.
                            FolderStatus status = client.CheckFolder(targetFolder);

                            results.TargetResult.Update(status);
                        }
                        catch (Exception)
                        {
                            results.TargetResult.Message = Resources.TestFileShare_unavailable;
                        }
                    }

                    #endregion

                    worker.ReportProgress(40, results);

                    #region Source

                    if (!results.SourceResult.AnalysisComplete)
                    {
                        try
                        {
                            FolderStatus status = client.CheckRemoteFolder(this.connectionData, sourceFolder, this.storageType);

                            results.SourceResult.Update(status);

                            // When the remote library cannot be reached for the source, the
                            // archive takes the same status. This marks the archive complete, so
                            // its own query below is skipped.
                            if (results.SourceResult.LibraryUnavailable)
                            {
                                results.ArchiveResult.Update(status);
                            }
                        }
                        catch (Exception)
                        {
                            results.SourceResult.Message = Resources.TestFileShare_unavailable;
                        }
                    }

                    #endregion

                    worker.ReportProgress(70, results);

                    #region Archive

                    if (!results.ArchiveResult.AnalysisComplete)
                    {
                        try
                        {
                            // The archive is queried as S3 unless authentication is 'Basic' and
                            // the chosen type is LN. For example, Basic with LN checks it as LN,
                            // while any other authentication checks it as S3 even when LN was
                            // chosen.
                            bool isDownFilesUsingS3 = connectionData.AuthenticationType != "Basic" || storageType == CloudStorageType.S3;
                            FolderStatus status = client.CheckRemoteFolder(this.connectionData, archiveFolder, isDownFilesUsingS3 ? CloudStorageType.S3 : CloudStorageType.LN);

                            results.ArchiveResult.Update(status);
                        }
                        catch (Exception)
                        {
                            results.ArchiveResult.Message = Resources.TestFileShare_unavailable;
                        }
                    }

                    #endregion

                    worker.ReportProgress(100, results);
                }
            }

            // Returns the same object that was passed through ReportProgress.
            return results;
        }

        /// <summary>
        /// Checks whether the folder path goes above the root (ie via "..")
        /// </summary>
        internal static bool ContainsIllegalSegments(string folderPath)
        {
            // Matches three forms: a leading '../' or '..\' as in '..\x', a '..' between
            // separators as in 'a/../b', or a separator followed by a trailing '..' as in 'a\..'.
            // A name such as 'a..b' does not match.
            return Regex.IsMatch(folderPath, @"^\.\.[/\\].*$|^.*[/\\]\.\.[/\\].*$|^.*[/\\]\.\.$");
        }

        /// <summary>
        /// Verify if the given path is compatible with same type of storage.
        /// </summary>
        public static bool IsValidRemotePath(string path, CloudStorageType storageType)
        {
            // Any type other than S3 uses the LN rules.
            if (storageType == CloudStorageType.S3)
            {
                return IsValidS3Path(path);
            }
            else
            {
                return IsValidLnPath(path);
            }
        }

        /// <summary>
        /// Verify if the given path is compatible with the LN storage.
        ///  - doesn't contain an illegal segment (ie via "..")
        ///  - doesn't contain empty folders
        /// </summary>
        private static bool IsValidLnPath(string path)
        {
            // Rejects empty paths and any path with leading or trailing whitespace.
            if (string.IsNullOrEmpty(path))
                return false;

            if (!path.Trim().Equals(path))
                return false;

            char[] FOLDER_SEPARATORS_LN = { '/', '\\' };
            char[] ILLEGAL_CHARS_LN = { '\"', '<', '>', '|', ':', '?' };

            // Both slash kinds separate segments, so 'in\out/x' gives three segments.
            string[] segments = path.Split(FOLDER_SEPARATORS_LN);

            // An empty first segment means the path starts with a separator, as in '/in'.
            if (segments.Length == 0 || segments[0].Length == 0)
                return false;

            for (int i = 0; i < segments.Length; i++)
            {
                string s = segments[i];
                // Each segment must hold non-whitespace text, must not be '..', and must avoid the
                // listed characters. 'a//b' and 'a/ /b' fail on the blank segment, and 'a/b:c'
                // fails on the colon.
                if (s.Trim().Length == 0 || s.Equals("..") ||
                    s.IndexOfAny(ILLEGAL_CHARS_LN) >= 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Verify if the given path is compatible with the S3 storage.
        ///  - contains only characters allowed in S3 keys
        ///  - doesn't contain empty folders
        /// </summary>
        private static bool IsValidS3Path(string path)
        {
            // Regex.IsMatch throws on null; ValidateFolders checks for null or empty before a path
            // reaches here.
            return Regex.IsMatch(path, LEGAL_S3_PATH_REGEX);
        }

        /// <summary>
        /// Verify that the given path is valid PC convention
        /// </summary>
        public static bool IsValidLocalPath(string path)
        {
            try
            {
                // A path passes only if it is already absolute and normalized, because GetFullPath
                // must return it unchanged apart from letter case. 'C:\Data' passes, a relative
                // 'Data' gains the current directory and fails, and 'C:\Data\..\x' collapses and
                // fails. Any exception, as for null, empty or illegal characters, yields false.
                return Path.GetFullPath(path).Equals(path, StringComparison.InvariantCultureIgnoreCase);
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// Outcome of checking one folder. Setting IsOK, IsUnknown, LibraryUnavailable or Message also
    /// sets the complete flag, which ValidateFolders reads to skip further checks; only
    /// AnalysisComplete can clear that flag.
    /// </summary>
    [Serializable]
	public class AnalysisResult {
		
		private bool complete = false;
		private bool ok = false;
        private bool unknown = false;
        private bool libraryUnavailable = false;

		public bool AnalysisComplete
		{
			get { return complete; }
			set { complete = value; }
		}

		public bool IsOK
		{
			get { return ok; }
			set { ok = value; complete = true; }		
		}
	
		public bool IsUnknown {
			get { return unknown; }
			set { unknown = value; complete = true; }
		}

        public bool LibraryUnavailable
        {
            get { return libraryUnavailable; }
            set { libraryUnavailable = value; complete = true; }
        }

        /// <summary>
        /// Holds the analyzing text until a check writes a message.
        /// </summary>
        private string message = Resources.TestFolderStatus_analyzing;
        public string Message
        {
            get { return message; }
            set { message = value; complete = true; }
        }

		/// <summary>
		/// Maps a FolderStatus onto this result, testing library unavailability first, then
		/// unknown, then existing and writable. An existing writable folder is OK only if it is
		/// also S3-accessible; otherwise it gets the S3-not-accessible message. A missing or
		/// read-only folder sets only Message, so IsOK keeps its earlier value.
		/// </summary>
		public void Update(FolderStatus status) {

            if (status.LibraryUnavailable)
            {
                LibraryUnavailable = true;
                IsUnknown = true;
                Message = Resources.TestFolderStatus_unknown;
            }
            else if (status.IsUnknown)
            {
                IsUnknown = true;
                Message = Resources.TestFolderStatus_unknown;
            }
            else if (status.Exists && status.IsWritable)
            {
                IsOK = status.IsS3Accessible;
                Message = (IsOK ? Resources.TestFolderStatus_OK : Resources.TestFolderStatus_S3NotAccessible);
            }
            else if (!status.Exists)
            {
                Message = Resources.TestFolderStatus_notExist;
            }
            else
            {
                Message = Resources.TestFolderStatus_notWritable;
            }

            // UseS3 is an int compared with the enum values; any other value adds no storage
            // suffix.
            if (status.UseS3 == (int)CloudStorageType.S3)
            {
                Message += " (Storage S3)";
            }
            else if (status.UseS3 == (int)CloudStorageType.LN)
            {
                Message += " (Storage LN)";
            }
		}

	}

    /// <summary>
    /// Groups the three folder outcomes. Each one is created here and cannot be replaced from
    /// outside.
    /// </summary>
    [Serializable]
    public class CompoundResult
    {
        public AnalysisResult SourceResult { get; private set; }
        public AnalysisResult TargetResult { get; private set; }
        public AnalysisResult ArchiveResult { get; private set; }

        /// <summary>
        /// True if any of the three folders reported an unavailable library.
        /// </summary>
        public bool LibraryUnavailable {
            get
            {
                return SourceResult.LibraryUnavailable || TargetResult.LibraryUnavailable || ArchiveResult.LibraryUnavailable;
            }
        }
        public CompoundResult()
        {
            SourceResult = new AnalysisResult();
            TargetResult = new AnalysisResult();
            ArchiveResult = new AnalysisResult();
        }

    }

}
