/*
 * Relays edits on this control to an UploadFolderFormView. Field and checkbox changes write
 * straight into view properties, buttons call view actions, and Validating handlers ask the view
 * for an error message. Initialize must run before any event, since every handler uses view. An
 * error on any of the four validated text boxes disables enabledCheckBox until all four are clear.
 * Because AutoValidate is Disable, the Validating handlers run only when validation is requested
 * explicitly.
 */
using Microsoft.ManagementConsole;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Dorveren.LN.Transfer.UI
{
    public partial class UploadFolderFormControl : UserControl, IFormViewControl
    {
        public UploadFolderFormControl()
        {
            Dock = DockStyle.Fill;
            InitializeComponent();
        }

        /// <summary>
        /// A FormView that is not an UploadFolderFormView leaves view null.
        /// </summary>
        public void Initialize(FormView view)
        {
            this.view = view as UploadFolderFormView;

            // Always invisible.
            targetButton.Visible = false;
        }

        #region Events
        /// <summary>
        /// Click, unlike CheckedChanged, is not raised when Checked is set in code, so only user
        /// clicks reach view.IsEnabled.
        /// </summary>
        private void enabledCheckBox_Click(object sender, EventArgs e)
        {
            view.IsEnabled = enabledCheckBox.Checked;
        }

        /// <summary>
        /// Enabled is switched before Text is set, so unchecking blanks the box without
        /// archiveTextBox_TextChanged writing the blank into view.ArchiveFolder; checking again
        /// shows the kept folder.
        /// </summary>
        private void archiveCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            view.DoArchive = archiveCheckBox.Checked;
            if (archiveCheckBox.Checked)
            {
                archiveButton.Enabled = true;
                archiveTextBox.Enabled = true;
                archiveTextBox.Text = view.ArchiveFolder;
            }
            else
            {
                archiveButton.Enabled = false;
                archiveTextBox.Enabled = false;
                archiveTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// The guard keeps the forced true set under S3 from overwriting the stored LN choice in
        /// view.DoOverwrite.
        /// </summary>
        private void overwriteCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (overwriteCheckBox.Enabled)
                view.DoOverwrite = overwriteCheckBox.Checked;
        }

        private void sourceTextBox_TextChanged(object sender, EventArgs e)
        {
            view.SourceFolder = sourceTextBox.Text;
        }

        /// <summary>
        /// Skipped while disabled, so the blank text shown when archiving is off never reaches the
        /// view.
        /// </summary>
        private void archiveTextBox_TextChanged(object sender, EventArgs e)
        {
            if (archiveTextBox.Enabled)
                view.ArchiveFolder = archiveTextBox.Text;
        }

        private void targetTextBox_TextChanged(object sender, EventArgs e)
        {
            view.TargetFolder = targetTextBox.Text;
        }

        private void sourceButton_Click(object sender, EventArgs e)
        {
            view.BrowseSourceFolder();
        }

        private void archiveButton_Click(object sender, EventArgs e)
        {
            view.BrowseArchiveFolder();
        }

        private void targetButton_Click(object sender, EventArgs e)
        {
            // Hidden button: remote folders are typed in, not browsed.
        }

        private void testButton_Click(object sender, EventArgs e)
        {   
            view.TestFolders();
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            // The box state is written even while disabled, so saving with S3 selected stores
            // true.
            view.DoOverwrite = overwriteCheckBox.Checked;
            view.DoSave();
        }

        private void revertButton_Click(object sender, EventArgs e)
        {
            view.DoRevert();
        }

        private void sourceTextBox_Validating(object sender, CancelEventArgs e)
        {
            SetErrorAndCancelEvent(view.ValidateSource(), sourceTextBox, e);
        }

        private void sourceTextBox_Validated(object sender, EventArgs e)
        {
            ResetError(this.sourceTextBox);
        }

        private void archiveTextBox_Validating(object sender, CancelEventArgs e)
        {
            // With archiving off the archive folder is not checked, so it cannot block validation.
            if (!archiveCheckBox.Checked)
                return;

            SetErrorAndCancelEvent(view.ValidateArchive(), archiveTextBox, e);
        }

        private void archiveTextBox_Validated(object sender, EventArgs e)
        {
            ResetError(this.archiveTextBox);
        }

        private void targetTextBox_Validating(object sender, CancelEventArgs e)
        {
            SetErrorAndCancelEvent(view.ValidateTarget(), targetTextBox, e);
        }

        private void targetTextBox_Validated(object sender, EventArgs e)
        {
            ResetError(this.targetTextBox);
        }

        /// <summary>
        /// A null or empty message means valid and leaves everything unchanged; otherwise the icon
        /// is shown, Cancel keeps focus on the control, and enabling is blocked.
        /// </summary>
        private void SetErrorAndCancelEvent(string message, System.Windows.Forms.Control control, CancelEventArgs args)
        {
            if (!string.IsNullOrEmpty(message))
            {
                errorProvider.SetError(control, message);
                errorProvider.SetIconAlignment(control, ErrorIconAlignment.MiddleLeft);
                args.Cancel = true;
                enabledCheckBox.Enabled = false;
            }
        }

        /// <summary>
        /// Clears this control's error, then re-enables enabledCheckBox only if none of the four
        /// text boxes still has one. Example: source and target both fail; fixing source leaves the
        /// checkbox disabled until target is fixed too.
        /// </summary>
        private void ResetError(Control control)
        {
            errorProvider.SetError(control, string.Empty);

           var controls = new List<Control>()
            {
                sourceTextBox, targetTextBox, archiveTextBox, patternTextBox
            };

            foreach (var c in controls)
            {
                if (!string.IsNullOrEmpty(errorProvider.GetError(c)))
                    return;
            }

            enabledCheckBox.Enabled = true;
        }


        /// <summary>
        /// Switching buttons raises CheckedChanged on both, so SetStorageType runs twice with the
        /// same result.
        /// </summary>
        private void radioButtonLN_CheckedChanged(object sender, EventArgs e)
        {
            SetStorageType();
        }

        private void radioButtonS3_CheckedChanged(object sender, EventArgs e)
        {
            SetStorageType();
        }

        private void SetStorageType()
        {
            if (radioButtonLN.Checked)
                view.StorageType = CloudStorageType.LN;
            else if (radioButtonS3.Checked)
                view.StorageType = CloudStorageType.S3;

            DisableEnableOverwriteCheckbox();
        }

        /// <summary>
        /// Under S3 the box is disabled before being checked, so overwriteCheckBox_CheckedChanged
        /// skips the write. Going back to LN sets Checked from view.DoOverwrite while still
        /// disabled, then enables it.
        /// </summary>
        private void DisableEnableOverwriteCheckbox()
        {
            if (radioButtonS3.Checked)
            {
                overwriteCheckBox.Enabled = false;
                overwriteCheckBox.Checked = true;
            }
            else
            {
                overwriteCheckBox.Checked = view.DoOverwrite;
                overwriteCheckBox.Enabled = true;

            }
        }

        /// <summary>
        /// patternTextBox.Enabled follows the group box set just above. Enabling loads pattern,
        /// regex and case flags from the view. Disabling blanks them while the handlers below are
        /// guarded, so the view keeps its stored filter.
        /// </summary>
        private void filenameFilterCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            view.DoFilter = filenameFilterCheckBox.Checked;
            filenameFilterGroupBox.Enabled = filenameFilterCheckBox.Checked;
            if (patternTextBox.Enabled)
            {
                patternTextBox.Text = view.FilterPattern;
                regexCheckBox.Checked = view.FilterRegex;
                caseSensitiveCheckBox.Checked = view.FilterCaseSensitive;
            }
            else
            {
                patternTextBox.Text = string.Empty;
                regexCheckBox.Checked = false;
                caseSensitiveCheckBox.Checked = false;
            }
        }

        private void patternTextBox_TextChanged(object sender, EventArgs e)
        {
            if (patternTextBox.Enabled)
                view.FilterPattern = patternTextBox.Text;
        }

        private void regexCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (patternTextBox.Enabled)
                view.FilterRegex = regexCheckBox.Checked;
        }

        private void caseSensitiveCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (patternTextBox.Enabled)
                view.FilterCaseSensitive = caseSensitiveCheckBox.Checked;
        }

        private void patternTextBox_Validating(object sender, CancelEventArgs e)
        {
            // The pattern is only validated while filtering is on.
            if (filenameFilterCheckBox.Checked)
                SetErrorAndCancelEvent(view.ValidateFilterPattern(), patternTextBox, e);
        }

        private void patternTextBox_Validated(object sender, EventArgs e)
        {
            ResetError(this.patternTextBox);
        }
        #endregion
    }
}
