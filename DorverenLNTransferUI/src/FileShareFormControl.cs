/*
 * Edits one file share print destination inside a management console form view. Every edit of a
 * check box, text box or up-down is sent at once to the FileShareFormView given by Initialize, and
 * the buttons call that view's test, execute and retry methods. Command execution and failure
 * retries run on two BackgroundWorkers whose DoWork handlers unpack an object array and call the
 * view on a worker thread, while the progress and completion handlers hand results back to the
 * view. Initialize must run before any handler fires, since every handler goes through
 * fileShareFormView.
 */
namespace Dorveren.LN.Transfer.UI
{
    using System;
    using System.Windows.Forms;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Text;
    using Dorveren.LN.Transfer.UI.Properties;

    /// <summary>
    /// Provides the form for configuring UNC Shared Folder print destinations
    /// </summary>
    public class FileShareFormControl : UserControl, Microsoft.ManagementConsole.IFormViewControl, IPrintDestinationControl<FileShare>
    {
        /// <summary>
        /// Null until Initialize sets it.
        /// </summary>
        private FileShareFormView fileShareFormView;

        #region Inherited method overrides
        /// <summary>
        /// Constructor
        /// </summary>
        public FileShareFormControl()
        {
            this.Dock = DockStyle.Fill;
            // enabledCheckBox.Checked and the up-down value are set before their handlers are
            // attached, so no handler runs here while fileShareFormView is still null.
            InitializeComponent();
        }

        public void Initialize(Microsoft.ManagementConsole.FormView view)
        {
            // Throws InvalidCastException if the console passes another kind of view.
            fileShareFormView = (FileShareFormView)view;
        }
        #endregion

        #region IPrintDestinationControl<FileShare> Members
        public CheckBox EnabledCheckBox
        {
            get { return enabledCheckBox; }
            set { enabledCheckBox = value; }
        }
        public TextBox NameTextBox
        {
            get { return nameTextBox; }
            set { nameTextBox = value; }
        }
        #endregion

        #region Events
        private void enabledCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            fileShareFormView.SetPrintDestinationEnabled(enabledCheckBox.Checked);
        }

        private void overwriteExistingCheckBox_CheckChanged(object sender, EventArgs e)
        {
            fileShareFormView.SetOverwriteExisting(overwriteExistingCheckBox.Checked);
        }

        private void deleteAfterCommandCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            fileShareFormView.SetDeleteFileAfterCommand(deleteAfterCommandCheckbox.Checked);
        }

        private void commandTextBox_TextChanged(object sender, EventArgs e)
        {
            // Both text boxes send the command and arguments together, so a change to either
            // passes the current pair.
            fileShareFormView.SetCommand(commandTextBox.Text, argumentsTextBox.Text);
        }

        private void testButton_Click(object sender, EventArgs e)
        {
            // TestFileShare runs on the UI thread, so the button stays disabled for the whole
            // test.
            testButton.Enabled = false;
            fileShareFormView.TestFileShare();
            testButton.Enabled = true;
        }

        private void timeoutCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // The up-down value is sent even when unchecked, and the up-down is editable only
            // while the box is checked.
            fileShareFormView.SetCommandTimeout(timeoutCheckBox.Checked, (int)timeoutUpDown.Value);
            timeoutUpDown.Enabled = timeoutCheckBox.Checked;
        }

        private void executeButton_Click(object sender, EventArgs e)
        {
            fileShareFormView.ExecuteCommand();
        }

        private void timeoutUpDown_ValueChanged(object sender, EventArgs e)
        {
            // The up-down ranges from 1 to 999 and starts at 10.
            fileShareFormView.SetCommandTimeout(timeoutCheckBox.Checked, (int)timeoutUpDown.Value);
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(commandTextBox.Text))
            {
                try
                {
                    // A root has no parent folder; a path that does not parse, such as a quoted
                    // one, throws. Either leaves the dialog where it was.
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(commandTextBox.Text);
                    if (fileInfo.Directory != null)
                        openFileDialog.InitialDirectory = fileInfo.Directory.FullName;
                }
                catch (ArgumentException)
                {
                }
            }
            openFileDialog.Title = Resources.OpenProgramDialog_title;
            openFileDialog.Filter = Resources.OpenProgramDialog_Filter;
            openFileDialog.FilterIndex = 1;
            // Drops an earlier choice outside the start folder: InitialDirectory C:\Tools with
            // FileName D:\x.exe clears the name. An empty InitialDirectory matches every name, so
            // the name stays.
            if (!string.IsNullOrEmpty(openFileDialog.FileName) && !openFileDialog.FileName.StartsWith(openFileDialog.InitialDirectory))
            {
                openFileDialog.FileName = String.Empty;
            }
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                string fileName = openFileDialog.FileName;
                // Setting the text raises commandTextBox_TextChanged, which sends the new command
                // to the view.
                commandTextBox.Text = fileName;
            }
        }

        private void argumentsTextBox_TextChanged(object sender, EventArgs e)
        {
            fileShareFormView.SetCommand(commandTextBox.Text, argumentsTextBox.Text);
        }

        private void retryButton_Click(object sender, EventArgs e)
        {
            fileShareFormView.RetryFailures();
        }

        /// <summary>
        /// Executes a command in a background thread
        /// </summary>
        private void executeCommandWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Array layout: directory, command, arguments, then the timeout as an int.
            object[] args = (object[])e.Argument;
            string destinationDirectory = (string)args[0];
            string command = (string)args[1];
            string arguments = (string)args[2];
            int commandTimeout = (int)args[3];

            BackgroundWorker backgroundWorker = sender as BackgroundWorker;
            // Runs on the worker thread, so controls must not be touched here; the result is read
            // back as a CommandStatus.
            e.Result = fileShareFormView.ExecuteCommandInBackground(backgroundWorker, destinationDirectory, command, arguments, commandTimeout);
        }

        private void executeCommandWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // BackgroundWorker raises this on the thread that started it, so the view can update
            // controls from the UI thread.
            CommandStatus commandStatus = (CommandStatus)e.Result;
            fileShareFormView.ShowExecuteResult(commandStatus);
        }

        /// <summary>
        /// Retries files that are in Failures directory
        /// </summary>
        private void retryFailuresWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] args = (object[])e.Argument;
            string destinationDirectory = (string)args[0];
            string command = (string)args[1];
            string arguments = (string)args[2];
            int commandTimeout = (int)args[3];
            // Same layout as the execute worker plus a fifth element, the single-mode flag; null
            // is passed as the view method's first argument.
            bool singleMode = (bool)args[4];

            BackgroundWorker backgroundWorker = sender as BackgroundWorker;
            e.Result = fileShareFormView.RetryFailuresInBackground(null, backgroundWorker, destinationDirectory, command, arguments, commandTimeout, singleMode);
        }

        private void retryFailuresWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState carries the name of the file being retried.
            string fileName = (string)e.UserState;
            fileShareFormView.ShowRetryFailuresProgress(fileName);
        }

        private void retryFailuresWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The array holds, in order, retries done, errors remaining and cancelled.
            int[] results = (int[])e.Result;
            int retryDone = results[0];
            int errorsRemaining = results[1];
            int cancelled = results[2];
            fileShareFormView.ShowRetryFailuresResult(retryDone, errorsRemaining, cancelled);
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // CancelAsync only sets CancellationPending, and the work stops only where the
            // background method checks it; it is allowed because WorkerSupportsCancellation is
            // set, and disabling the button stops repeat requests.
            retryFailuresWorker.CancelAsync();
            cancelButton.Enabled = false;
        }

        private void singleModeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            fileShareFormView.SetCommandSingleMode(singleModeCheckBox.Checked);
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // components holds the tool tip, which was created with it as container.
                components.Dispose();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FileShareFormControl));
            this.nameLabel = new System.Windows.Forms.Label();
            this.nameTextBox = new System.Windows.Forms.TextBox();
            this.testButton = new System.Windows.Forms.Button();
            this.enabledCheckBox = new System.Windows.Forms.CheckBox();
            this.overwriteExistingCheckBox = new System.Windows.Forms.CheckBox();
            this.commandLabel = new System.Windows.Forms.Label();
            this.deleteAfterCommandCheckbox = new System.Windows.Forms.CheckBox();
            this.commandTextBox = new System.Windows.Forms.TextBox();
            this.connectionBox = new System.Windows.Forms.GroupBox();
            this.commandBox = new System.Windows.Forms.GroupBox();
            this.busyExecuteLabel = new System.Windows.Forms.Label();
            this.browseButton = new System.Windows.Forms.Button();
            this.argumentsTextBox = new System.Windows.Forms.TextBox();
            this.argumentsLabel = new System.Windows.Forms.Label();
            this.executeButton = new System.Windows.Forms.Button();
            this.minutesLabel = new System.Windows.Forms.Label();
            this.timeoutUpDown = new System.Windows.Forms.NumericUpDown();
            this.timeoutCheckBox = new System.Windows.Forms.CheckBox();
            this.fileShareFormToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.retryButton = new System.Windows.Forms.Button();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.failuresGroupBox = new System.Windows.Forms.GroupBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.busyRetryLabel = new System.Windows.Forms.Label();
            this.failuresLabel = new System.Windows.Forms.Label();
            this.fileSystemWatcher = new System.IO.FileSystemWatcher();
            this.executeCommandWorker = new System.ComponentModel.BackgroundWorker();
            this.retryFailuresWorker = new System.ComponentModel.BackgroundWorker();
            this.singleModeCheckBox = new System.Windows.Forms.CheckBox();
            this.connectionBox.SuspendLayout();
            this.commandBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.timeoutUpDown)).BeginInit();
            this.failuresGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).BeginInit();
            this.SuspendLayout();
            // 
            // nameLabel
            // 
            resources.ApplyResources(this.nameLabel, "nameLabel");
            this.nameLabel.Name = "nameLabel";
            // 
            // nameTextBox
            // 
            resources.ApplyResources(this.nameTextBox, "nameTextBox");
            this.nameTextBox.Name = "nameTextBox";
            this.nameTextBox.ReadOnly = true;
            this.nameTextBox.TabStop = false;
            // 
            // testButton
            // 
            resources.ApplyResources(this.testButton, "testButton");
            this.testButton.Name = "testButton";
            this.fileShareFormToolTip.SetToolTip(this.testButton, resources.GetString("testButton.ToolTip"));
            this.testButton.UseVisualStyleBackColor = true;
            this.testButton.Click += new System.EventHandler(this.testButton_Click);
            // 
            // enabledCheckBox
            // 
            resources.ApplyResources(this.enabledCheckBox, "enabledCheckBox");
            this.enabledCheckBox.Checked = true;
            this.enabledCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.enabledCheckBox.Name = "enabledCheckBox";
            this.enabledCheckBox.UseVisualStyleBackColor = true;
            this.enabledCheckBox.CheckedChanged += new System.EventHandler(this.enabledCheckBox_CheckedChanged);
            // 
            // overwriteExistingCheckBox
            // 
            resources.ApplyResources(this.overwriteExistingCheckBox, "overwriteExistingCheckBox");
            this.overwriteExistingCheckBox.Name = "overwriteExistingCheckBox";
            this.overwriteExistingCheckBox.UseVisualStyleBackColor = true;
            this.overwriteExistingCheckBox.CheckedChanged += new System.EventHandler(this.overwriteExistingCheckBox_CheckChanged);
            // 
            // commandLabel
            // 
            resources.ApplyResources(this.commandLabel, "commandLabel");
            this.commandLabel.Name = "commandLabel";
            // 
            // deleteAfterCommandCheckbox
            // 
            resources.ApplyResources(this.deleteAfterCommandCheckbox, "deleteAfterCommandCheckbox");
            this.deleteAfterCommandCheckbox.Name = "deleteAfterCommandCheckbox";
            this.deleteAfterCommandCheckbox.UseVisualStyleBackColor = true;
            this.deleteAfterCommandCheckbox.CheckedChanged += new System.EventHandler(this.deleteAfterCommandCheckbox_CheckedChanged);
            // 
            // commandTextBox
            // 
            resources.ApplyResources(this.commandTextBox, "commandTextBox");
            this.commandTextBox.Name = "commandTextBox";
            this.fileShareFormToolTip.SetToolTip(this.commandTextBox, resources.GetString("commandTextBox.ToolTip"));
            this.commandTextBox.TextChanged += new System.EventHandler(this.commandTextBox_TextChanged);
            // 
            // connectionBox
            // 
            resources.ApplyResources(this.connectionBox, "connectionBox");
            this.connectionBox.Controls.Add(this.nameLabel);
            this.connectionBox.Controls.Add(this.nameTextBox);
            this.connectionBox.Controls.Add(this.overwriteExistingCheckBox);
            this.connectionBox.Controls.Add(this.testButton);
            this.connectionBox.Name = "connectionBox";
            this.connectionBox.TabStop = false;
            // 
            // commandBox
            // 
            resources.ApplyResources(this.commandBox, "commandBox");
            this.commandBox.Controls.Add(this.singleModeCheckBox);
            this.commandBox.Controls.Add(this.busyExecuteLabel);
            this.commandBox.Controls.Add(this.browseButton);
            this.commandBox.Controls.Add(this.argumentsTextBox);
            this.commandBox.Controls.Add(this.argumentsLabel);
            this.commandBox.Controls.Add(this.executeButton);
            this.commandBox.Controls.Add(this.minutesLabel);
            this.commandBox.Controls.Add(this.timeoutUpDown);
            this.commandBox.Controls.Add(this.timeoutCheckBox);
            this.commandBox.Controls.Add(this.commandLabel);
            this.commandBox.Controls.Add(this.commandTextBox);
            this.commandBox.Controls.Add(this.deleteAfterCommandCheckbox);
            this.commandBox.Name = "commandBox";
            this.commandBox.TabStop = false;
            // 
            // busyExecuteLabel
            // 
            resources.ApplyResources(this.busyExecuteLabel, "busyExecuteLabel");
            this.busyExecuteLabel.ForeColor = System.Drawing.SystemColors.ControlText;
            this.busyExecuteLabel.Name = "busyExecuteLabel";
            // 
            // browseButton
            // 
            resources.ApplyResources(this.browseButton, "browseButton");
            this.browseButton.Name = "browseButton";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
            // 
            // argumentsTextBox
            // 
            resources.ApplyResources(this.argumentsTextBox, "argumentsTextBox");
            this.argumentsTextBox.Name = "argumentsTextBox";
            this.fileShareFormToolTip.SetToolTip(this.argumentsTextBox, resources.GetString("argumentsTextBox.ToolTip"));
            this.argumentsTextBox.TextChanged += new System.EventHandler(this.argumentsTextBox_TextChanged);
            // 
            // argumentsLabel
            // 
            resources.ApplyResources(this.argumentsLabel, "argumentsLabel");
            this.argumentsLabel.Name = "argumentsLabel";
            // 
            // executeButton
            // 
            resources.ApplyResources(this.executeButton, "executeButton");
            this.executeButton.Name = "executeButton";
            this.fileShareFormToolTip.SetToolTip(this.executeButton, resources.GetString("executeButton.ToolTip"));
            this.executeButton.UseVisualStyleBackColor = true;
            this.executeButton.Click += new System.EventHandler(this.executeButton_Click);
            // 
            // minutesLabel
            // 
            resources.ApplyResources(this.minutesLabel, "minutesLabel");
            this.minutesLabel.Name = "minutesLabel";
            // 
            // timeoutUpDown
            // 
            resources.ApplyResources(this.timeoutUpDown, "timeoutUpDown");
            this.timeoutUpDown.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.timeoutUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.timeoutUpDown.Name = "timeoutUpDown";
            this.timeoutUpDown.Value = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.timeoutUpDown.ValueChanged += new System.EventHandler(this.timeoutUpDown_ValueChanged);
            // 
            // timeoutCheckBox
            // 
            resources.ApplyResources(this.timeoutCheckBox, "timeoutCheckBox");
            this.timeoutCheckBox.Name = "timeoutCheckBox";
            this.timeoutCheckBox.UseVisualStyleBackColor = true;
            this.timeoutCheckBox.CheckedChanged += new System.EventHandler(this.timeoutCheckBox_CheckedChanged);
            // 
            // retryButton
            // 
            resources.ApplyResources(this.retryButton, "retryButton");
            this.retryButton.Name = "retryButton";
            this.fileShareFormToolTip.SetToolTip(this.retryButton, resources.GetString("retryButton.ToolTip"));
            this.retryButton.UseVisualStyleBackColor = true;
            this.retryButton.Click += new System.EventHandler(this.retryButton_Click);
            // 
            // openFileDialog
            // 
            resources.ApplyResources(this.openFileDialog, "openFileDialog");
            // 
            // failuresGroupBox
            // 
            resources.ApplyResources(this.failuresGroupBox, "failuresGroupBox");
            this.failuresGroupBox.Controls.Add(this.cancelButton);
            this.failuresGroupBox.Controls.Add(this.busyRetryLabel);
            this.failuresGroupBox.Controls.Add(this.retryButton);
            this.failuresGroupBox.Controls.Add(this.failuresLabel);
            this.failuresGroupBox.Name = "failuresGroupBox";
            this.failuresGroupBox.TabStop = false;
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // busyRetryLabel
            // 
            resources.ApplyResources(this.busyRetryLabel, "busyRetryLabel");
            this.busyRetryLabel.ForeColor = System.Drawing.SystemColors.ControlText;
            this.busyRetryLabel.Name = "busyRetryLabel";
            // 
            // failuresLabel
            // 
            resources.ApplyResources(this.failuresLabel, "failuresLabel");
            this.failuresLabel.Name = "failuresLabel";
            // 
            // fileSystemWatcher
            // 
            this.fileSystemWatcher.EnableRaisingEvents = true;
            this.fileSystemWatcher.IncludeSubdirectories = true;
            this.fileSystemWatcher.NotifyFilter = System.IO.NotifyFilters.LastAccess;
            this.fileSystemWatcher.SynchronizingObject = this;
            // 
            // executeCommandWorker
            // 
            this.executeCommandWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.executeCommandWorker_DoWork);
            this.executeCommandWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.executeCommandWorker_RunWorkerCompleted);
            // 
            // retryFailuresWorker
            // 
            this.retryFailuresWorker.WorkerReportsProgress = true;
            this.retryFailuresWorker.WorkerSupportsCancellation = true;
            this.retryFailuresWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.retryFailuresWorker_DoWork);
            this.retryFailuresWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.retryFailuresWorker_ProgressChanged);
            this.retryFailuresWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.retryFailuresWorker_RunWorkerCompleted);
            // 
            // singleModeCheckBox
            // 
            resources.ApplyResources(this.singleModeCheckBox, "singleModeCheckBox");
            this.singleModeCheckBox.Name = "singleModeCheckBox";
            this.singleModeCheckBox.UseVisualStyleBackColor = true;
            this.singleModeCheckBox.CheckedChanged += new System.EventHandler(this.singleModeCheckBox_CheckedChanged);
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.failuresGroupBox);
            this.Controls.Add(this.commandBox);
            this.Controls.Add(this.connectionBox);
            this.Controls.Add(this.enabledCheckBox);
            this.Name = "FileShareFormControl";
            this.connectionBox.ResumeLayout(false);
            this.connectionBox.PerformLayout();
            this.commandBox.ResumeLayout(false);
            this.commandBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.timeoutUpDown)).EndInit();
            this.failuresGroupBox.ResumeLayout(false);
            this.failuresGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.ComponentModel.IContainer components;
        private Label nameLabel;
        /// <summary>
        /// Read-only and out of the tab order, so the share name is shown but not edited here.
        /// </summary>
        internal TextBox nameTextBox;
        private Button testButton;
        internal CheckBox enabledCheckBox;
        internal CheckBox overwriteExistingCheckBox;
        private Label commandLabel;
        internal CheckBox deleteAfterCommandCheckbox;
        internal TextBox commandTextBox;
        private GroupBox connectionBox;
        private GroupBox commandBox;
        private Label minutesLabel;
        private ToolTip fileShareFormToolTip;
        internal NumericUpDown timeoutUpDown;
        internal CheckBox timeoutCheckBox;
        internal Button executeButton;
        internal OpenFileDialog openFileDialog;
        internal Button browseButton;
        internal TextBox argumentsTextBox;
        private Label argumentsLabel;
        private GroupBox failuresGroupBox;
        internal Button retryButton;
        internal Label failuresLabel;
        /// <summary>
        /// Watches subdirectories for last-access changes only and raises events on the UI thread
        /// through SynchronizingObject; InitializeComponent sets no path.
        /// </summary>
        internal System.IO.FileSystemWatcher fileSystemWatcher;
        internal Label busyExecuteLabel;
        internal Label busyRetryLabel;
        internal BackgroundWorker executeCommandWorker;
        /// <summary>
        /// Reports progress and supports cancellation; the execute worker does neither.
        /// </summary>
        internal BackgroundWorker retryFailuresWorker;
        internal Button cancelButton;
        internal CheckBox singleModeCheckBox;
    }
}
