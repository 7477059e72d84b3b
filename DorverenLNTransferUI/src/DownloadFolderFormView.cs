/*
 * Shows and checks the settings of a download folder node in a management console form. On
 * initialize the view binds to the node's ModelChange event and fills the form; each later change
 * fills it again, and on shutdown the handler is removed. Filling ends by validating the control's
 * children. The validation methods read what is currently typed in the form, not the saved
 * settings. The source and archive are checked as remote folders whose storage kind follows the
 * LN/S3 radio buttons, and the target is checked as a local folder.
 */
using System;
using System.Windows.Forms;
using Dorveren.LN.Transfer.UI.Properties;
using Microsoft.ManagementConsole;
using System.Text.RegularExpressions;

namespace Dorveren.LN.Transfer.UI
{
   public class DownloadFolderFormView : TransferFolderFormView
   {
      /// <summary>
      /// Set in OnInitialize by an 'as' cast, so it is null until then, or if the view's Control is
      /// another type.
      /// </summary>
      private DownloadFolderFormControl control;

      protected override void OnInitialize(AsyncStatus status)
      {
         base.OnInitialize(status);
         this.control = this.Control as DownloadFolderFormControl;
         this.node = this.ScopeNode as DownloadFolderNode;
         // Must be undone in OnShutdown, or the node keeps calling UpdateUI on a closed view.
         this.node.ModelChange += new EventHandler(this.HandleModelChange);
         this.UpdateUI();
      }

      protected override void OnShutdown(SyncStatus status)
      {
         base.OnShutdown(status);
         // A new delegate still removes the handler, because delegates compare equal by target and
         // method.
         this.node.ModelChange -= new EventHandler(this.HandleModelChange);
      }

      private void HandleModelChange(object sender, EventArgs e)
      {
         this.UpdateUI();
      }

      private void UpdateUI()
      {
         this.control.enabledCheckBox.Checked = this.IsEnabled;
         this.control.overwriteCheckBox.Checked = this.DoOverwrite;
         this.control.sourceTextBox.Text = this.SourceFolder;
         this.control.targetTextBox.Text = this.TargetFolder;
         this.control.archiveCheckBox.Checked = this.DoArchive;

         // The archive path is editable and shown only while archiving is on; otherwise it is
         // cleared so a stale path is not displayed.
         if (this.DoArchive)
         {
            this.control.archiveButton.Enabled = true;
            this.control.archiveTextBox.Enabled = true;
            this.control.archiveTextBox.Text = this.ArchiveFolder;
         }
         else
         {
            this.control.archiveButton.Enabled = false;
            this.control.archiveTextBox.Enabled = false;
            this.control.archiveTextBox.Text = string.Empty;
         }

         this.control.patternTextBox.Text = this.FilterPattern;
         this.control.regexCheckBox.Checked = this.FilterRegex;
         this.control.caseSensitiveCheckBox.Checked = this.FilterCaseSensitive;
         this.control.filenameFilterCheckBox.Checked = this.DoFilter;


         // Overrides the values just set, so a disabled filter always shows a blank pattern and
         // unchecked options.
         if (!this.DoFilter)
         {
            this.control.patternTextBox.Text = string.Empty;
            this.control.regexCheckBox.Checked = false;
            this.control.caseSensitiveCheckBox.Checked = false;
         }

         // If StorageType is neither LN nor S3, neither radio button ends up checked.
         this.control.radioButtonLN.Checked = this.StorageType == CloudStorageType.LN;
         this.control.radioButtonS3.Checked = this.StorageType == CloudStorageType.S3;
      
         (this.node.Parent as ConnectionNode).GetLnConnectionData();
         this.Validate();
      }

      internal void BrowseTargetFolder()
      {

         FolderBrowserDialog dialog = this.control.folderBrowserDialog;
         dialog.Description = Resources.BrowseDialog_TargetFolder;
         string path = this.control.targetTextBox.Text;
         // An empty path is not preselected, so the dialog keeps its earlier SelectedPath.
         if (!String.IsNullOrEmpty(path))
         {
            dialog.SelectedPath = path;
         }

         // On Cancel the text box is left unchanged.
         if (dialog.ShowDialog() == DialogResult.OK)
         {
            this.control.targetTextBox.Text = dialog.SelectedPath;
         }
      }


      internal void TestFolders()
      {

         // Returns before the test button is disabled, so the button stays usable.
         if (!this.IsServiceRunning())
         {
            MessageBox.Show(Resources.ServiceNotRunning_text, Resources.ServiceNotRunning_title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
         }

         this.control.testButton.Enabled = false;
         LNConnectionData lnData = (this.node.Parent as ConnectionNode).GetLnConnectionData();
         // Reads the checkbox, not the saved setting, so the archive path sent is empty whenever
         // the box is unchecked.
         var doArchive = this.control.archiveCheckBox.Checked;
         TestFoldersHelper testHelper = TestFoldersHelper.getHelperForDownload(this.SourceFolder, this.TargetFolder
                                                                              , doArchive ? this.ArchiveFolder  : string.Empty
                                                                              , lnData
                                                                              , DoArchive
                                                                              , this.StorageType);
         testHelper.ShowTestFoldersDialog();
         this.control.testButton.Enabled = true;
      }

      internal override void Validate()
      {
         control.ValidateChildren();
      }

      internal override String ValidateSource()
      {
         // Any state other than LN checked counts as S3.
         CloudStorageType storageType = control.radioButtonLN.Checked ? CloudStorageType.LN : CloudStorageType.S3;


         return ValidateRemoteFolder(control.sourceTextBox.Text, storageType);
      }

      internal override String ValidateTarget()
      {
         String folderName = control.targetTextBox.Text;

         return ValidateLocalFolder(folderName);
      }

      internal override String ValidateArchive()
      {
         if (control.archiveCheckBox.Checked)
         {
            String archiveFolderName = control.archiveTextBox.Text;

            String sourceFolder= control.sourceTextBox.Text;

            // Rejects an archive equal to the source ignoring case, for example "Inbox" against
            // "inbox".
            if (archiveFolderName.Equals(sourceFolder, StringComparison.OrdinalIgnoreCase))
               return Resources.TestFolderStatus_wrongArchive;

            // For S3 only, an archive inside the source is rejected: source "in" with archive
            // "in/old" matches "in/".
            if (control.radioButtonS3.Checked && archiveFolderName.StartsWith(sourceFolder+"/"))
               return Resources.TestFolderStatus_nestedArchive;

            CloudStorageType storageType = CloudStorageType.LN;
            if (control.radioButtonS3.Checked)
               storageType = CloudStorageType.S3;

            return ValidateRemoteFolder(control.archiveTextBox.Text, storageType);
         }
         else
         {
            return  string.Empty;
         }
      }

      internal String ValidateFilterPattern()
      {
         // Only regex patterns are checked; a plain pattern, or a disabled filter, always passes
         // with an empty string.
         if (control.filenameFilterCheckBox.Checked && control.regexCheckBox.Checked)
         {
            String pattern = control.patternTextBox.Text;
            RegexOptions options = control.caseSensitiveCheckBox.Checked ? RegexOptions.None : RegexOptions.IgnoreCase;
            try
            {
               // The Regex object is discarded. Building it is what parses the pattern, and an
               // invalid one such as "a(b" throws ArgumentException, whose message becomes the
               // result.
               Regex regex = new Regex(pattern, options);
            }
            catch (ArgumentException exc)
            {
               return exc.Message;
            }
         }

         return string.Empty;
      }

 

   }
}
