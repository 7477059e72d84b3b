using System;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.ManagementConsole;

namespace Dorveren.LN.Transfer.UI
{
    /// <summary>
    /// Form view control for a download folder.
    /// </summary>
    public class DownloadFolderFormControl : UserControl, IFormViewControl
    {
        /// <summary>
        /// The folder form view
        /// </summary>
        private DownloadFolderFormView view;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        #region Mainly generated controls

        private Panel mainPanel;
 
        private GroupBox targetGroupBox;

        private Label targetLabel;

        private GroupBox sourceGroupBox;

        internal Label archiveLabel;

        private Label sourceLabel;

        internal CheckBox enabledCheckBox;

        internal TextBox sourceTextBox;

        internal Button sourceButton;

        internal CheckBox archiveCheckBox;

        internal TextBox archiveTextBox;

        internal Button archiveButton;

        internal TextBox targetTextBox;

        internal Button targetButton;

        internal CheckBox overwriteCheckBox;

        internal Button testButton;

        internal Button saveButton;

        internal Button revertButton;

        internal FolderBrowserDialog folderBrowserDialog;

        internal ErrorProvider errorProvider;

        internal RadioButton radioButtonS3;

        internal RadioButton radioButtonLN;
        private Label storagetypeLabel;
        internal CheckBox filenameFilterCheckBox;
        internal GroupBox filenameFilterGroupBox;
        internal CheckBox caseSensitiveCheckBox;
        internal CheckBox regexCheckBox;
        internal TextBox patternTextBox;
        private Label PatternLabel;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="DownloadFolderFormControl"/> class.
        /// </summary>
        public DownloadFolderFormControl()
        {
            this.Dock = DockStyle.Fill;
            this.InitializeComponent();
        }

        #region IFormViewControl Members

        /// <summary>
        /// Initializes the specified view.
        /// </summary>
        /// <param name="view">The view.</param>
        public void Initialize(FormView view)
        {
            // A FormView of any other type leaves view null, and every handler below would then
            // throw NullReferenceException.
            this.view = view as DownloadFolderFormView;

            // Only the target browse button stays visible. Source and archive paths are entered in
            // their text boxes.
            sourceButton.Visible = false;
            archiveButton.Visible = false;
        }
        #endregion

        /// <summary>
        /// Handles the Click event of the enabledCheckBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void enabledCheckBox_Click(object sender, EventArgs e)
        {
            // Click is used instead of CheckedChanged, so only a user toggle reaches the view.
            // Setting Checked from code leaves IsEnabled as it is.
            this.view.IsEnabled = this.enabledCheckBox.Checked;
        }

        /// <summary>
        /// Handles the CheckedChanged event of the archiveCheckBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void archiveCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            this.view.DoArchive = this.archiveCheckBox.Checked;

            if (this.archiveCheckBox.Checked)
            {
                this.archiveButton.Enabled = true;
                this.archiveTextBox.Enabled = true;
                // Restores the folder kept in the view. The box is already enabled, so TextChanged
                // writes the same value back.
                this.archiveTextBox.Text = this.view.ArchiveFolder;
            }
            else
            {
                this.archiveButton.Enabled = false;
                // Disabling before clearing matters: archiveTextBox_TextChanged ignores a disabled
                // box, so the stored ArchiveFolder survives the cleared text and comes back if
                // archiving is turned on again.
                this.archiveTextBox.Enabled = false;
                this.archiveTextBox.Text = String.Empty;
            }
        }

        /// <summary>
        /// Handles the CheckedChanged event of the overwriteCheckBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void overwriteCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            this.view.DoOverwrite = this.overwriteCheckBox.Checked;
        }

        /// <summary>
        /// Handles the TextChanged event of the sourceTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void sourceTextBox_TextChanged(object sender, EventArgs e)
        {
            // The view gets every keystroke, valid or not. Checking is left to the Validating
            // handlers.
            this.view.SourceFolder = this.sourceTextBox.Text;
        }

        /// <summary>
        /// Handles the TextChanged event of the archiveTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void archiveTextBox_TextChanged(object sender, EventArgs e)
        {
            // Skipped while archiving is off, so clearing the box on uncheck keeps the stored
            // folder.
            if (this.archiveTextBox.Enabled)
            {
                this.view.ArchiveFolder = this.archiveTextBox.Text;
            }
        }

        /// <summary>
        /// Handles the TextChanged event of the targetTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void targetTextBox_TextChanged(object sender, EventArgs e)
        {
            this.view.TargetFolder = this.targetTextBox.Text;
        }

        /// <summary>
        /// Handles the Click event of the sourceButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void sourceButton_Click(System.Object sender, System.EventArgs e)
        {
            // Hidden button: remote folders are typed in, not browsed.
        }

        /// <summary>
        /// Handles the Click event of the archiveButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void archiveButton_Click(System.Object sender, System.EventArgs e)
        {
            // Hidden button: remote folders are typed in, not browsed.
        }

        /// <summary>
        /// Handles the Click event of the targetButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void targetButton_Click(System.Object sender, System.EventArgs e)
        {
            view.BrowseTargetFolder();
        }

        /// <summary>
        /// Handles the Click event of the testButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void testButton_Click(System.Object sender, System.EventArgs e)
        {
            this.view.TestFolders();
        }

        /// <summary>
        /// Handles the Click event of the saveButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void saveButton_Click(System.Object sender, System.EventArgs e)
        {
            this.view.DoSave();
        }

        /// <summary>
        /// Handles the Click event of the revertButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void revertButton_Click(System.Object sender, System.EventArgs e)
        {
            this.view.DoRevert();
        }

        /// <summary>
        /// Handles the Validating event of the sourceTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.</param>
        private void sourceTextBox_Validating(object sender, CancelEventArgs args)
        {
            // validate source folder
            string message = this.view.ValidateSource();
            SetErrorAndCancelEvent(message, this.sourceTextBox, args);
        }

        /// <summary>
        /// Handles the Validated event of the sourceTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void sourceTextBox_Validated(object sender, EventArgs e)
        {
            this.ResetError(this.sourceTextBox);
        }

        /// <summary>
        /// Handles the Validating event of the archiveTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.</param>
        private void archiveTextBox_Validating(object sender, CancelEventArgs args)
        {
            // With archiving off the folder is not checked. Returning without Cancel lets
            // Validated clear any earlier archive error.
            if (!this.archiveCheckBox.Checked)
            {
                return;
            }

            // validate archive folder
            string message = this.view.ValidateArchive();
            SetErrorAndCancelEvent(message, this.archiveTextBox, args);
        }

        /// <summary>
        /// Handles the Validated event of the archiveTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void archiveTextBox_Validated(object sender, EventArgs e)
        {
            this.ResetError(this.archiveTextBox);
        }

        /// <summary>
        /// Handles the Validating event of the targetTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.</param>
        private void targetTextBox_Validating(object sender, CancelEventArgs args)
        {
            // validate target folder
            string message = this.view.ValidateTarget();
            SetErrorAndCancelEvent(message, this.targetTextBox, args);
        }

        /// <summary>
        /// Handles the Validated event of the targetTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void targetTextBox_Validated(object sender, EventArgs e)
        {
            this.ResetError(this.targetTextBox);
        }

        /// <summary>
        /// Changes the error indicated.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="control">The control.</param>
        /// <param name="args">The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.</param>
        private void SetErrorAndCancelEvent(string message, Control control, CancelEventArgs args)
        {
            // A null or empty message means valid; nothing is set, and Validated clears the icon
            // afterwards.
            if (!string.IsNullOrEmpty(message))
            {
                this.errorProvider.SetError(control, message);
                this.errorProvider.SetIconAlignment(control, ErrorIconAlignment.MiddleLeft);
                // AutoValidate is Disable on this control, so Validating runs only on explicit
                // Validate or ValidateChildren calls. Cancel reports the failure to that caller
                // and suppresses Validated, so the error icon stays shown.
                args.Cancel = true;

                // switch off the enabled check box
                enabledCheckBox.Enabled = false;
            }
        }

        /// <summary>
        /// Resets the error.
        /// </summary>
        /// <param name="control">The control.</param>
        private void ResetError(Control control)
        {
            // An empty string removes the error icon for this control, which the loop below relies
            // on.
            this.errorProvider.SetError(control, string.Empty);

            // try re-enable check box
            Control[] controls = new Control[] {this.sourceTextBox, this.targetTextBox, this.archiveTextBox, this.patternTextBox};
            // The enabled box comes back only when none of the four boxes still shows an error. A
            // single remaining message keeps it disabled.
            foreach (Control ctrl in controls)
            {
                if (!string.IsNullOrEmpty(this.errorProvider.GetError(ctrl)))
                {
                    return;
                }
            }
            enabledCheckBox.Enabled = true;
        }

        /// <summary>
        /// Handles the CheckedChanged event of the radioButtonLN control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void radioButtonLN_CheckedChanged(object sender, EventArgs e)
        {
            // The view is null until Initialize runs. The designer sets radioButtonLN.Checked
            // before hooking this handler, so that default never calls in here early.
            SetStorageType();
        }

        /// <summary>
        /// Handles the CheckedChanged event of the radioButtonS3 control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void radioButtonS3_CheckedChanged(object sender, EventArgs e)
        {
            SetStorageType();
        }

        /// <summary>
        /// Sets the type of the storage.
        /// </summary>
        private void SetStorageType()
        {
            // Both radio buttons call this, including the one being unchecked. Reading the current
            // state instead of the sender makes both calls agree. If neither button is checked,
            // StorageType keeps its value.
            if (radioButtonLN.Checked)
            {
                this.view.StorageType = CloudStorageType.LN;
                return;
            }

            if (radioButtonS3.Checked)
            {
                this.view.StorageType = CloudStorageType.S3;
            }
        }

        /// <summary>
        /// Handles the CheckedChanged event of the filenameFilterCheckBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void filenameFilterCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            view.DoFilter = filenameFilterCheckBox.Checked;
            // This also makes patternTextBox.Enabled false, because a child reports disabled under
            // a disabled parent. The reset below then passes through the guarded handlers without
            // touching the view, so the saved pattern, regex and case options return when the
            // filter is switched on again.
            filenameFilterGroupBox.Enabled = filenameFilterCheckBox.Checked;

            // True only while the filter group is enabled. Loading the view's values here echoes
            // them back through the change handlers unchanged.
            if (patternTextBox.Enabled)
            {
                this.patternTextBox.Text = view.FilterPattern;
                this.regexCheckBox.Checked = view.FilterRegex;
                this.caseSensitiveCheckBox.Checked = view.FilterCaseSensitive;
            }
            else
            {
                this.patternTextBox.Text = string.Empty;
                this.regexCheckBox.Checked = false;
                this.caseSensitiveCheckBox.Checked = false;
            }

        }

        /// <summary>
        /// Handles the TextChanged event of the patternTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void patternTextBox_TextChanged(object sender, EventArgs e)
        {
            // Like the regex and case handlers, this ignores changes while the filter group is
            // disabled. The values kept in the view therefore outlive the reset done on uncheck.
            if (this.patternTextBox.Enabled)
            {
                view.FilterPattern = this.patternTextBox.Text;
            }
        }

        /// <summary>
        /// Handles the CheckedChanged event of the regexCheckBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void regexCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.patternTextBox.Enabled)
            {
                view.FilterRegex = this.regexCheckBox.Checked;
            }
        }

        /// <summary>
        /// Handles the CheckedChanged event of the caseSensitiveCheckBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void caseSensitiveCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (patternTextBox.Enabled)
            {
                view.FilterCaseSensitive = this.caseSensitiveCheckBox.Checked;
            }
        }

        /// <summary>
        /// Handles the Validating event of the patternTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="System.ComponentModel.CancelEventArgs" /> instance containing the event data.</param>
        private void patternTextBox_Validating(object sender, CancelEventArgs args)
        {
            // With the filter off no check runs, and Validated then clears any earlier pattern
            // error.
            if (filenameFilterCheckBox.Checked)
            {
                string message = this.view.ValidateFilterPattern();
                SetErrorAndCancelEvent(message, this.patternTextBox, args);
            }
        }

        /// <summary>
        /// Handles the Validated event of the patternTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void patternTextBox_Validated(object sender, EventArgs e)
        {
            this.ResetError(this.patternTextBox);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    // errorProvider was created with this container, so it is disposed here as
                    // well.
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }		

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadFolderFormControl));
            this.mainPanel = new System.Windows.Forms.Panel();
            this.filenameFilterCheckBox = new System.Windows.Forms.CheckBox();
            this.filenameFilterGroupBox = new System.Windows.Forms.GroupBox();
            this.caseSensitiveCheckBox = new System.Windows.Forms.CheckBox();
            this.regexCheckBox = new System.Windows.Forms.CheckBox();
            this.patternTextBox = new System.Windows.Forms.TextBox();
            this.PatternLabel = new System.Windows.Forms.Label();
            this.saveButton = new System.Windows.Forms.Button();
            this.revertButton = new System.Windows.Forms.Button();
            this.testButton = new System.Windows.Forms.Button();
            this.targetGroupBox = new System.Windows.Forms.GroupBox();
            this.overwriteCheckBox = new System.Windows.Forms.CheckBox();
            this.targetTextBox = new System.Windows.Forms.TextBox();
            this.targetButton = new System.Windows.Forms.Button();
            this.targetLabel = new System.Windows.Forms.Label();
            this.sourceGroupBox = new System.Windows.Forms.GroupBox();
            this.radioButtonS3 = new System.Windows.Forms.RadioButton();
            this.radioButtonLN = new System.Windows.Forms.RadioButton();
            this.storagetypeLabel = new System.Windows.Forms.Label();
            this.archiveCheckBox = new System.Windows.Forms.CheckBox();
            this.archiveTextBox = new System.Windows.Forms.TextBox();
            this.archiveButton = new System.Windows.Forms.Button();
            this.archiveLabel = new System.Windows.Forms.Label();
            this.sourceTextBox = new System.Windows.Forms.TextBox();
            this.sourceButton = new System.Windows.Forms.Button();
            this.sourceLabel = new System.Windows.Forms.Label();
            this.enabledCheckBox = new System.Windows.Forms.CheckBox();
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.mainPanel.SuspendLayout();
            this.filenameFilterGroupBox.SuspendLayout();
            this.targetGroupBox.SuspendLayout();
            this.sourceGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // mainPanel
            // 
            resources.ApplyResources(this.mainPanel, "mainPanel");
            this.mainPanel.Controls.Add(this.filenameFilterCheckBox);
            this.mainPanel.Controls.Add(this.filenameFilterGroupBox);
            this.mainPanel.Controls.Add(this.saveButton);
            this.mainPanel.Controls.Add(this.revertButton);
            this.mainPanel.Controls.Add(this.testButton);
            this.mainPanel.Controls.Add(this.targetGroupBox);
            this.mainPanel.Controls.Add(this.sourceGroupBox);
            this.mainPanel.Controls.Add(this.enabledCheckBox);
            this.mainPanel.Name = "mainPanel";
            // 
            // filenameFilterCheckBox
            // 
            resources.ApplyResources(this.filenameFilterCheckBox, "filenameFilterCheckBox");
            this.filenameFilterCheckBox.Name = "filenameFilterCheckBox";
            this.filenameFilterCheckBox.UseVisualStyleBackColor = true;
            this.filenameFilterCheckBox.CheckedChanged += new System.EventHandler(this.filenameFilterCheckBox_CheckedChanged);
            // 
            // filenameFilterGroupBox
            // 
            resources.ApplyResources(this.filenameFilterGroupBox, "filenameFilterGroupBox");
            this.filenameFilterGroupBox.Controls.Add(this.caseSensitiveCheckBox);
            this.filenameFilterGroupBox.Controls.Add(this.regexCheckBox);
            this.filenameFilterGroupBox.Controls.Add(this.patternTextBox);
            this.filenameFilterGroupBox.Controls.Add(this.PatternLabel);
            this.filenameFilterGroupBox.Name = "filenameFilterGroupBox";
            this.filenameFilterGroupBox.TabStop = false;
            // 
            // caseSensitiveCheckBox
            // 
            resources.ApplyResources(this.caseSensitiveCheckBox, "caseSensitiveCheckBox");
            this.caseSensitiveCheckBox.Name = "caseSensitiveCheckBox";
            this.caseSensitiveCheckBox.UseVisualStyleBackColor = true;
            this.caseSensitiveCheckBox.CheckedChanged += new System.EventHandler(this.caseSensitiveCheckBox_CheckedChanged);
            // 
            // regexCheckBox
            // 
            resources.ApplyResources(this.regexCheckBox, "regexCheckBox");
            this.regexCheckBox.Name = "regexCheckBox";
            this.regexCheckBox.UseVisualStyleBackColor = true;
            this.regexCheckBox.CheckedChanged += new System.EventHandler(this.regexCheckBox_CheckedChanged);
            // 
            // patternTextBox
            // 
            resources.ApplyResources(this.patternTextBox, "patternTextBox");
            this.patternTextBox.Name = "patternTextBox";
            this.patternTextBox.TextChanged += new System.EventHandler(this.patternTextBox_TextChanged);
            this.patternTextBox.Validating += new System.ComponentModel.CancelEventHandler(this.patternTextBox_Validating);
            this.patternTextBox.Validated += new System.EventHandler(this.patternTextBox_Validated);
            // 
            // PatternLabel
            // 
            resources.ApplyResources(this.PatternLabel, "PatternLabel");
            this.PatternLabel.Name = "PatternLabel";
            // 
            // saveButton
            // 
            resources.ApplyResources(this.saveButton, "saveButton");
            this.saveButton.Name = "saveButton";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // revertButton
            // 
            resources.ApplyResources(this.revertButton, "revertButton");
            this.revertButton.Name = "revertButton";
            this.revertButton.UseVisualStyleBackColor = true;
            this.revertButton.Click += new System.EventHandler(this.revertButton_Click);
            // 
            // testButton
            // 
            resources.ApplyResources(this.testButton, "testButton");
            this.testButton.Name = "testButton";
            this.testButton.UseVisualStyleBackColor = true;
            this.testButton.Click += new System.EventHandler(this.testButton_Click);
            // 
            // targetGroupBox
            // 
            resources.ApplyResources(this.targetGroupBox, "targetGroupBox");
            this.targetGroupBox.Controls.Add(this.overwriteCheckBox);
            this.targetGroupBox.Controls.Add(this.targetTextBox);
            this.targetGroupBox.Controls.Add(this.targetButton);
            this.targetGroupBox.Controls.Add(this.targetLabel);
            this.targetGroupBox.Name = "targetGroupBox";
            this.targetGroupBox.TabStop = false;
            // 
            // overwriteCheckBox
            // 
            resources.ApplyResources(this.overwriteCheckBox, "overwriteCheckBox");
            this.overwriteCheckBox.Name = "overwriteCheckBox";
            this.overwriteCheckBox.UseVisualStyleBackColor = true;
            this.overwriteCheckBox.CheckedChanged += new System.EventHandler(this.overwriteCheckBox_CheckedChanged);
            // 
            // targetTextBox
            // 
            resources.ApplyResources(this.targetTextBox, "targetTextBox");
            this.targetTextBox.Name = "targetTextBox";
            this.targetTextBox.TextChanged += new System.EventHandler(this.targetTextBox_TextChanged);
            this.targetTextBox.Validating += new System.ComponentModel.CancelEventHandler(this.targetTextBox_Validating);
            this.targetTextBox.Validated += new System.EventHandler(this.targetTextBox_Validated);
            // 
            // targetButton
            // 
            resources.ApplyResources(this.targetButton, "targetButton");
            this.targetButton.Name = "targetButton";
            this.targetButton.UseVisualStyleBackColor = true;
            this.targetButton.Click += new System.EventHandler(this.targetButton_Click);
            // 
            // targetLabel
            // 
            resources.ApplyResources(this.targetLabel, "targetLabel");
            this.targetLabel.Name = "targetLabel";
            // 
            // sourceGroupBox
            // 
            resources.ApplyResources(this.sourceGroupBox, "sourceGroupBox");
            this.sourceGroupBox.Controls.Add(this.radioButtonS3);
            this.sourceGroupBox.Controls.Add(this.radioButtonLN);
            this.sourceGroupBox.Controls.Add(this.storagetypeLabel);
            this.sourceGroupBox.Controls.Add(this.archiveCheckBox);
            this.sourceGroupBox.Controls.Add(this.archiveTextBox);
            this.sourceGroupBox.Controls.Add(this.archiveButton);
            this.sourceGroupBox.Controls.Add(this.archiveLabel);
            this.sourceGroupBox.Controls.Add(this.sourceTextBox);
            this.sourceGroupBox.Controls.Add(this.sourceButton);
            this.sourceGroupBox.Controls.Add(this.sourceLabel);
            this.sourceGroupBox.Name = "sourceGroupBox";
            this.sourceGroupBox.TabStop = false;
            // 
            // radioButtonS3
            // 
            resources.ApplyResources(this.radioButtonS3, "radioButtonS3");
            this.radioButtonS3.Name = "radioButtonS3";
            this.radioButtonS3.UseVisualStyleBackColor = true;
            this.radioButtonS3.CheckedChanged += new System.EventHandler(this.radioButtonS3_CheckedChanged);
            // 
            // radioButtonLN
            // 
            resources.ApplyResources(this.radioButtonLN, "radioButtonLN");
            this.radioButtonLN.Checked = true;
            this.radioButtonLN.Name = "radioButtonLN";
            this.radioButtonLN.TabStop = true;
            this.radioButtonLN.UseVisualStyleBackColor = true;
            this.radioButtonLN.CheckedChanged += new System.EventHandler(this.radioButtonLN_CheckedChanged);
            // 
            // storagetypeLabel
            // 
            resources.ApplyResources(this.storagetypeLabel, "storagetypeLabel");
            this.storagetypeLabel.Name = "storagetypeLabel";
            // 
            // archiveCheckBox
            // 
            resources.ApplyResources(this.archiveCheckBox, "archiveCheckBox");
            this.archiveCheckBox.Name = "archiveCheckBox";
            this.archiveCheckBox.UseVisualStyleBackColor = true;
            this.archiveCheckBox.CheckedChanged += new System.EventHandler(this.archiveCheckBox_CheckedChanged);
            // 
            // archiveTextBox
            // 
            resources.ApplyResources(this.archiveTextBox, "archiveTextBox");
            this.archiveTextBox.Name = "archiveTextBox";
            this.archiveTextBox.TextChanged += new System.EventHandler(this.archiveTextBox_TextChanged);
            this.archiveTextBox.Validating += new System.ComponentModel.CancelEventHandler(this.archiveTextBox_Validating);
            this.archiveTextBox.Validated += new System.EventHandler(this.archiveTextBox_Validated);
            // 
            // archiveButton
            // 
            resources.ApplyResources(this.archiveButton, "archiveButton");
            this.archiveButton.Name = "archiveButton";
            this.archiveButton.UseVisualStyleBackColor = true;
            this.archiveButton.Click += new System.EventHandler(this.archiveButton_Click);
            // 
            // archiveLabel
            // 
            resources.ApplyResources(this.archiveLabel, "archiveLabel");
            this.archiveLabel.Name = "archiveLabel";
            // 
            // sourceTextBox
            // 
            resources.ApplyResources(this.sourceTextBox, "sourceTextBox");
            this.sourceTextBox.Name = "sourceTextBox";
            this.sourceTextBox.TextChanged += new System.EventHandler(this.sourceTextBox_TextChanged);
            this.sourceTextBox.Validating += new System.ComponentModel.CancelEventHandler(this.sourceTextBox_Validating);
            this.sourceTextBox.Validated += new System.EventHandler(this.sourceTextBox_Validated);
            // 
            // sourceButton
            // 
            resources.ApplyResources(this.sourceButton, "sourceButton");
            this.sourceButton.Name = "sourceButton";
            this.sourceButton.UseVisualStyleBackColor = true;
            this.sourceButton.Click += new System.EventHandler(this.sourceButton_Click);
            // 
            // sourceLabel
            // 
            resources.ApplyResources(this.sourceLabel, "sourceLabel");
            this.sourceLabel.Name = "sourceLabel";
            // 
            // enabledCheckBox
            // 
            resources.ApplyResources(this.enabledCheckBox, "enabledCheckBox");
            this.enabledCheckBox.Name = "enabledCheckBox";
            this.enabledCheckBox.UseVisualStyleBackColor = true;
            this.enabledCheckBox.Click += new System.EventHandler(this.enabledCheckBox_Click);
            // 
            // errorProvider
            // 
            this.errorProvider.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
            this.errorProvider.ContainerControl = this;
            // 
            // DownloadFolderFormControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
            this.Controls.Add(this.mainPanel);
            this.Name = "DownloadFolderFormControl";
            this.mainPanel.ResumeLayout(false);
            this.mainPanel.PerformLayout();
            this.filenameFilterGroupBox.ResumeLayout(false);
            this.filenameFilterGroupBox.PerformLayout();
            this.targetGroupBox.ResumeLayout(false);
            this.targetGroupBox.PerformLayout();
            this.sourceGroupBox.ResumeLayout(false);
            this.sourceGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
