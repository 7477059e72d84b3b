/*
 * Base form view for editing a transfer folder's settings, forwarding each property to a
 * TransferFolderNode. Setters for values that affect folder or filter validity call the abstract
 * Validate after storing the value. Changes to name, enabled state, overwrite and case sensitivity
 * do not call Validate. Subclasses use the shared helpers to turn TestFoldersHelper path checks
 * into messages, and revert and save go through the snap-in's root node.
 */
using System.Windows.Forms;
using Microsoft.ManagementConsole;

using Dorveren.LN.Transfer.UI.Properties;

namespace Dorveren.LN.Transfer.UI {
    public abstract class TransferFolderFormView : LNTransferFormView
    {
        /// <summary>
        /// Must be set before any property is used, since every accessor dereferences it.
        /// </summary>
        protected TransferFolderNode node;

        public string Name
        {
            get { return node.Name; }
            set
            {
                node.Name = value;
            }
        }

        public string SourceFolder
        {
            get { return node.SourceFolder; }
            set
            {
                node.SourceFolder = value;
                // The value is stored on the node first, so Validate sees the new path.
                Validate();
            }
        }

        public string ArchiveFolder
        {
            get { return node.ArchiveFolder; }
            set
            {
                node.ArchiveFolder = value;
                Validate();
            }
        }

        public string TargetFolder
        {
            get { return node.TargetFolder; }
            set
            {
                node.TargetFolder = value;
                Validate();
            }
        }

        public bool IsEnabled
        {
            get { return node.IsEnabled; }
            set { node.IsEnabled = value; }
        }

        public bool DoArchive
        {
            get { return node.DoArchive; }
            set
            {
                node.DoArchive = value;
                Validate();
            }
        }

        public bool DoOverwrite
        {
            get { return node.DoOverwrite; }
            set { node.DoOverwrite = value; }
        }

        public CloudStorageType StorageType
        {
            get { return node.StorageType; }
            set { 
                node.StorageType = value;
                Validate();
            }
        }

        public string FilterPattern
        {
            get { return node.FilenameFilter; }
            set
            {
                node.FilenameFilter = value;
                Validate();
            }
        }

        public bool DoFilter
        {
            get { return node.DoFilter; }
            set
            {
                node.DoFilter = value;
                Validate();
            }
        }

        public bool FilterRegex
        {
            get { return node.FilterRegex; }
            set { 
                node.FilterRegex = value;
                Validate();
            }
        }

        public bool FilterCaseSensitive
        {
            get { return node.FilterCaseSensitive; }
            set { node.FilterCaseSensitive = value; }
        }

        #region validation

        internal abstract void Validate();

        internal abstract string ValidateSource();

        internal abstract string ValidateTarget();

        internal abstract string ValidateArchive();

        #endregion

        #region I/O operations

        /// <summary>
        /// Returns an empty string for a valid absolute, normalized local path, otherwise the
        /// invalid-local-path message.
        /// </summary>
        protected string ValidateLocalFolder(string path)
        {
            if (!TestFoldersHelper.IsValidLocalPath(path))
                return Resources.Validation_invalid_local_path;
            return string.Empty;
        }

        /// <summary>
        /// Uses LN rules unless a storage type is passed; the returned message names the storage
        /// whose rules failed.
        /// </summary>
        protected string ValidateRemoteFolder(string path, CloudStorageType storageType = CloudStorageType.LN)
        {
            if (!TestFoldersHelper.IsValidRemotePath(path, storageType))
                return storageType == CloudStorageType.LN ? Resources.Validation_invalid_LN_path : Resources.Validation_invalid_s3_path;
            return string.Empty;
        }

        #endregion



        /// <summary>
        /// Reloads through the snap-in's root node, which must be an LNTransferRootNode or the cast
        /// throws.
        /// </summary>
        internal void DoRevert()
        {
            ((LNTransferRootNode)node.SnapIn.RootNode).Reload();
        }

        /// <summary>
        /// Saves through the same root node, with the same cast requirement.
        /// </summary>
        internal void DoSave()
        {
            ((LNTransferRootNode)node.SnapIn.RootNode).Save();
        }

    }

}
