/*
 * Drives the settings form for an upload folder node. On initialization it binds to the node,
 * subscribes to its ModelChange event and copies the node's values into the form control; at
 * shutdown it unsubscribes. The browse helpers fill the source and archive text boxes from a
 * folder dialog. TestFolders passes the settings and the parent connection's LN data to a
 * TestFoldersHelper dialog. The Validate methods check the control's current text, not the saved
 * node values.
 */
namespace Dorveren.LN.Transfer.UI {
  using System;
  using System.Windows.Forms;
  using System.Text.RegularExpressions;

  using Microsoft.ManagementConsole;

  using Dorveren.LN.Transfer.UI.Properties;

  public class UploadFolderFormView : TransferFolderFormView {
    private UploadFolderFormControl control;

    protected override void OnInitialize(AsyncStatus status) {
      base.OnInitialize(status);

      control = Control as UploadFolderFormControl;
      // The same node instance is used later to unsubscribe in OnShutdown and to reach the parent
      // connection in TestFolders.
      node = ScopeNode as UploadFolderNode;

      node.ModelChange += HandleModelChange;
      UpdateUI();
    }

    protected override void OnShutdown(SyncStatus status) {
      base.OnShutdown(status);
      node.ModelChange -= HandleModelChange;
    }

    private void HandleModelChange(object sender, EventArgs e) {
      UpdateUI();
    }

    private void UpdateUI() {
      control.enabledCheckBox.Checked = IsEnabled;
      control.sourceTextBox.Text = SourceFolder;
      control.targetTextBox.Text = TargetFolder;
      control.archiveCheckBox.Checked = DoArchive;
      // When archiving is off, the archive box is cleared and disabled so no stored path is shown.
      if (DoArchive) {
        control.archiveButton.Enabled = true;
        control.archiveTextBox.Enabled = true;
        control.archiveTextBox.Text = ArchiveFolder;
      } else {
        control.archiveButton.Enabled = false;
        control.archiveTextBox.Enabled = false;
        control.archiveTextBox.Text = string.Empty;
      }


      control.patternTextBox.Text = FilterPattern;
      control.regexCheckBox.Checked = FilterRegex;
      control.caseSensitiveCheckBox.Checked = FilterCaseSensitive;
      control.filenameFilterCheckBox.Checked = DoFilter;
      // With filtering off, the filter options are blanked after being set, so the form shows no
      // pattern even if one is stored.
      if (!DoFilter) {
        control.patternTextBox.Text = string.Empty;
        control.regexCheckBox.Checked = false;
        control.caseSensitiveCheckBox.Checked = false;
      }

      control.radioButtonLN.Checked = (StorageType == CloudStorageType.LN);
      control.radioButtonS3.Checked = (StorageType == CloudStorageType.S3);

      // S3 storage forces overwrite: the box is checked and locked whatever DoOverwrite holds; for
      // LN the stored value is shown and editable.
      if (StorageType == CloudStorageType.S3) {
        control.overwriteCheckBox.Enabled = false;
        control.overwriteCheckBox.Checked = true;
      } else {
        control.overwriteCheckBox.Enabled = true;
        control.overwriteCheckBox.Checked = DoOverwrite;
      }

      // Runs validation after loading, so the error state matches the freshly shown values.
      Validate();
    }

    internal void BrowseSourceFolder() {
      FolderBrowserDialog dlg = control.folderBrowserDialog;
      dlg.Description = Resources.BrowseDialog_SourceFolder;
      string sourceFolder = control.sourceTextBox.Text;
      if (!string.IsNullOrEmpty(sourceFolder)) {
        dlg.SelectedPath = sourceFolder;
      }
      if (dlg.ShowDialog() == DialogResult.OK) {
        control.sourceTextBox.Text = dlg.SelectedPath;
      }
    }

    internal void BrowseArchiveFolder() {
      FolderBrowserDialog dlg = control.folderBrowserDialog;
      dlg.Description = Resources.BrowseDialog_ArchiveFolder;
      string archiveFolder = control.archiveTextBox.Text;
      if (!string.IsNullOrEmpty(archiveFolder)) {
        dlg.SelectedPath = archiveFolder;
      } else {
        string parentFolder = control.sourceTextBox.Text;
        if (!string.IsNullOrEmpty(parentFolder)) {
          dlg.SelectedPath = parentFolder;
        }
      }
      if (dlg.ShowDialog() == DialogResult.OK) {
        control.archiveTextBox.Text = dlg.SelectedPath;
      }
    }

    internal void TestFolders() {
      if (!IsServiceRunning()) {
        MessageBox.Show(Resources.ServiceNotRunning_text,
                        Resources.ServiceNotRunning_title,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }

      // Disable the button while we are testing
      control.testButton.Enabled = false;

      // The node must sit under a ConnectionNode, whose connection data is passed to the test.
      LNConnectionData lnData = (node.Parent as ConnectionNode).GetLnConnectionData();

      bool doArchive = control.archiveCheckBox.Checked;

      // The archive folder argument is empty unless the archive box on the form is checked.
      TestFoldersHelper helper = TestFoldersHelper.getHelperForUpload(SourceFolder, TargetFolder, doArchive ? ArchiveFolder : string.Empty, lnData, DoArchive, StorageType);
      helper.ShowTestFoldersDialog();

      // Test is complete so enable the button again
      control.testButton.Enabled = true;
    }

    internal override void Validate() {
      // Runs validation on all of the control's child controls.
      control.ValidateChildren();
    }

    internal override string ValidateSource() {
      return ValidateLocalFolder(control.sourceTextBox.Text);
    }

    internal override string ValidateTarget() {
      // Target validation uses the storage type selected on the form, not the saved StorageType,
      // so switching radio buttons changes the rule applied.
      CloudStorageType storage = control.radioButtonLN.Checked ? CloudStorageType.LN : CloudStorageType.S3;
      return ValidateRemoteFolder(control.targetTextBox.Text, storage);
    }

    internal override string ValidateArchive() {
      if (control.archiveCheckBox.Checked) {
        // Trailing backslashes are dropped and case is ignored, so an archive of c:\data is
        // rejected for a source of C:\Data\ as the same folder.
        if (control.archiveTextBox.Text.TrimEnd(new Char[] { '\\' })
        .Equals(control.sourceTextBox.Text.TrimEnd(new Char[] { '\\' }), StringComparison.OrdinalIgnoreCase)) {
          return Resources.TestFolderStatus_wrongArchive;
        } else {
          return ValidateLocalFolder(control.archiveTextBox.Text);
        }
      }
      return string.Empty;
    }

    internal string ValidateFilterPattern() {
      // Only regex filtering is checked; plain patterns always pass. Building the Regex with the
      // chosen options is the test, its ArgumentException message becomes the error text, and an
      // empty string means valid.
      if (control.filenameFilterCheckBox.Checked && control.regexCheckBox.Checked) {
        string theRegex = control.patternTextBox.Text;
        RegexOptions options = control.caseSensitiveCheckBox.Checked ? RegexOptions.None : RegexOptions.IgnoreCase;
        try {
          new Regex(theRegex, options);
        } catch (ArgumentException ex) {
          return ex.Message;
        }
      }
      return string.Empty;
    }

  }
}
