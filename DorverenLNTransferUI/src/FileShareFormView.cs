/*
 * Drives the settings form for a file-share destination. Reload copies the node's XML-backed
 * settings into the form's controls, and the Set* methods write user edits back to the node. The
 * command timeout is kept as one signed minute count: a positive value means the timeout is
 * enabled, a negative one means it is disabled. A FileSystemWatcher on the share keeps the
 * failures label and Retry button current; its handlers are attached in OnShow and detached in
 * OnHide. Each service action has three parts: a starter that disables buttons and launches a
 * BackgroundWorker, an *InBackground method that calls QueryClient on the worker thread, and a
 * Show* method that restores the controls and reports the outcome.
 */
using System;
using System.IO;
using System.Security;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;

using Microsoft.ManagementConsole;

namespace Dorveren.LN.Transfer.UI
{
    class FileShareFormView : PrintDestinationFormView<FileShare>
    {
        /// <summary>
        /// True from the moment a retry batch is started until the background loop ends. While it
        /// is set, UpdateFailuresControls keeps the Retry button disabled, so watcher events fired
        /// during the batch cannot re-enable it.
        /// </summary>
        private bool retryInProgress = false;

        internal override void Reload()
        {
            // The base view fills the fields shared by all destinations first; the lines below
            // only add the file-share fields.
            base.Reload();
            FileShareNode panelNode = (FileShareNode)PrintDestinationNode;
            FileShareFormControl panelControl = (FileShareFormControl)PrintDestinationControl;

            // general
            panelControl.overwriteExistingCheckBox.Checked = panelNode.OverwriteExisting;

            // command
            CommandLine commandLine = new CommandLine(panelNode.Command);
            // The node stores the command as one string. CommandLine splits it into executable and
            // arguments for the two text boxes, and SetCommand joins them back.
            panelControl.commandTextBox.Text = commandLine.Command;
            panelControl.argumentsTextBox.Text = commandLine.Arguments;

            // remove file after command
            panelControl.deleteAfterCommandCheckbox.Checked = panelNode.DeleteFileAfterCommand;

            // single mode
            panelControl.singleModeCheckBox.Checked = panelNode.CommandSingleMode;

            // command timeout
            int t = panelNode.CommandTimeout;
            // A stored 0, or a magnitude above 999, counts as unset and becomes -10, which shows
            // 10 with the checkbox cleared. For example, a stored 25 shows 25 enabled, -25 shows
            // 25 disabled, and 0 shows 10 disabled.
            if (t == 0 || t > 999 || t < -999)
                t = -10;

            // The up-down always shows the magnitude; the sign only drives the enabled state and
            // the checkbox.
            panelControl.timeoutUpDown.Value = Math.Abs(t);
            panelControl.timeoutUpDown.Enabled = (t > 0);
            panelControl.timeoutCheckBox.Checked = (t > 0);

            // configure watcher
            ConfigureWatcher();
            // Runs after the watcher is pointed at the possibly changed share path, so the count
            // matches the current UNC path.
            UpdateFailuresControls();
        }

        /// <summary>
        /// The watcher path is set again every time the view becomes visible, because the share may
        /// have been edited while the view was hidden.
        /// </summary>
        protected override void OnShow()
        {
            base.OnShow();
            ConfigureWatcher();
            // Paired with RemoveWatcherHandlers in OnHide, so a hidden view does not keep
            // recounting failures on every file change.
            AddWatcherHandlers();
            UpdateFailuresControls();
        }

        protected override void OnHide()
        {
            base.OnHide();
            RemoveWatcherHandlers();
        }

        internal void SetOverwriteExisting(bool enabled)
        {
            FileShareNode panelNode = (FileShareNode)PrintDestinationNode;
            panelNode.OverwriteExisting = enabled;
        }

        internal void SetCommand(string command, string arguments)
        {
            FileShareNode panelNode = (FileShareNode)PrintDestinationNode;
            CommandLine commandLine = new CommandLine(command, arguments);
            panelNode.Command = commandLine.ToString();
        }

        internal void SetDeleteFileAfterCommand(bool enabled)
        {
            FileShareNode panelNode = (FileShareNode)PrintDestinationNode;
            panelNode.DeleteFileAfterCommand = enabled;
        }

        /// <summary>
        /// Folds the checkbox into the sign, the reverse of Reload's decoding. Enabled with 15
        /// stores 15; disabled with 15 stores -15.
        /// </summary>
        internal void SetCommandTimeout(bool enabled, int timeout)
        {
            FileShareNode panelNode = (FileShareNode)PrintDestinationNode;
            int t = timeout;
            if (!enabled)
                t = -t;
            panelNode.CommandTimeout = t;
        }

        internal void SetCommandSingleMode(bool enabled)
        {
            FileShareNode panelNode = (FileShareNode)PrintDestinationNode;
            panelNode.CommandSingleMode = enabled;
        }

        /// <summary>
        /// Asks the service whether the configured UNC path is reachable. Any exception, including
        /// failing to reach the service itself, shows the cannot-connect message instead.
        /// </summary>
        internal void TestFileShare()
        {
            try
            {
                QueryClient client = new QueryClient();
                if (client.fileShareOK(PrintDestinationNode.PrintDestination.UNCPath))
                {
                    MessageBox.Show(Properties.Resources.TestFileShare_available, Properties.Resources.TestFileShare_title
                         , System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.TestFileShare_unavailable, Properties.Resources.TestFileShare_title
                         , System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Stop);
                }
                client.Close();
            }
            catch
            {
                MessageBox.Show(Properties.Resources.Error_CannotConnectToService, Properties.Resources.TestFileShare_title, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        /// <summary>
        /// Uses the current control values rather than the saved node settings, so unsaved edits to
        /// the command, arguments or timeout apply to this batch. Cancel is enabled here and
        /// disabled again in ShowRetryFailuresResult.
        /// </summary>
        internal void RetryFailures()
        {
            if (!IsServiceRunning())
            {
                MessageBox.Show(Properties.Resources.ServiceNotRunning_text, Properties.Resources.ServiceNotRunning_title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            retryInProgress = true;
            FileShareFormControl control = (FileShareFormControl)PrintDestinationControl;
            control.retryButton.Enabled = false;
            FileShare share = ((FileShareNode)PrintDestinationNode).PrintDestination;
            string command = control.commandTextBox.Text;
            string arguments = control.argumentsTextBox.Text;
            // Same sign encoding as SetCommandTimeout: an unchecked timeout is sent as a negative
            // number.
            int timeout = (int)control.timeoutUpDown.Value;
            if (!control.timeoutCheckBox.Checked)
                timeout = -timeout; 
            control.cancelButton.Enabled = true;
            object[] parameters = { share.UNCPath, command, arguments, timeout, control.deleteAfterCommandCheckbox.Checked };
            control.retryFailuresWorker.RunWorkerAsync(parameters);
        }

        /// <summary>
        /// Runs on the worker thread. For each file in the share's failures subfolder it asks the
        /// service to run the command on that file. On success it deletes the file from failures
        /// and, if deleteAfterCommand is set, also deletes the same-named file in the share root.
        /// Returns {total, succeeded, failed}; for example, 5 files with 3 successes give {5, 3,
        /// 2}. Any exception, such as a missing failures folder, aborts the client, is traced, and
        /// returns the counts reached so far.
        /// </summary>
        internal int[] RetryFailuresInBackground(string conn, BackgroundWorker worker, string shareUNC, string command, string arguments, int timeout, bool deleteAfterCommand)
        {
            int totalFiles = 0;
            int failed = 0;
            int succeeded = 0;

            string failuresUNC = Path.Combine(shareUNC, Constants.FAILURES_FOLDER);
            DirectoryInfo failuresFolder = new DirectoryInfo(failuresUNC);
            QueryClient client = new QueryClient();
            try
            {
                foreach (FileInfo file in failuresFolder.GetFiles())
                {
                    // Cancellation is checked only between files, so a file already handed to the
                    // service is always finished and counted.
                    if (worker.CancellationPending)
                        break;

                    // The percentage stays fixed at 50; the file name travels as the progress user
                    // state.
                    worker.ReportProgress(50, file.Name);
                    totalFiles++;
                    // QueryClient.ExecuteCommand returns null when the service call throws.
                    // Reading IsOK on null then throws into the catch below, which ends the whole
                    // batch.
                    if (client.ExecuteCommand(conn, command, arguments, file.FullName, timeout).IsOK)
                    {
                        succeeded++;
                        // remove file in /failures
                        client.DeleteFile(file.FullName);
                        if (deleteAfterCommand)
                        {
                            // remove also file in root folder
                            string uncFileName = Path.Combine(shareUNC, file.Name);
                            client.DeleteFile(uncFileName);
                        }
                    }
                    else
                    {
                        failed++;
                    }
                }
                client.Close();
            }
            catch (Exception ex)
            {
                client.Abort();
                Trace.TraceError("Exception occurred during Retry action: {0}", ex.Message);
            }

            // Reached on both the normal and the exception path, so UpdateFailuresControls can
            // re-enable Retry afterwards.
            this.retryInProgress = false;
            return new int[] { totalFiles, succeeded, failed };
        }

        internal void ShowRetryFailuresProgress(string filename)
        {
            FileShareFormControl control = (FileShareFormControl)PrintDestinationControl;
            control.busyRetryLabel.Text = String.Format("Processing {0}", filename);
        }

        /// <summary>
        /// Any failed file switches the box to the error icon. The recount at the end re-enables
        /// Retry if files are still left in failures.
        /// </summary>
        internal void ShowRetryFailuresResult(int total, int succeeded, int failed)
        {
            FileShareFormControl control = (FileShareFormControl)PrintDestinationControl;
            control.busyRetryLabel.Text = String.Empty;
            control.cancelButton.Enabled = false;
            string message = string.Format(Properties.Resources.RetryResult_text, total, succeeded, failed);
            MessageBoxIcon icon = failed > 0 ? MessageBoxIcon.Error : MessageBoxIcon.Information;
            MessageBox.Show(message, Properties.Resources.CommandExecution_title, MessageBoxButtons.OK, icon);
            UpdateFailuresControls();
        }

        /// <summary>
        /// Lets the user pick a file, asks for confirmation, then runs the configured command on it
        /// through executeCommandWorker. The Execute button is disabled at the start and re-enabled
        /// on every path that does not start the worker. When the worker does run,
        /// ShowExecuteResult re-enables it.
        /// </summary>
        internal void ExecuteCommand()
        {
            if (!IsServiceRunning())
            {
                MessageBox.Show(Properties.Resources.ServiceNotRunning_text, Properties.Resources.ServiceNotRunning_title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            FileShareFormControl control = (FileShareFormControl)PrintDestinationControl;
            control.executeButton.Enabled = false;
            OpenFileDialog dlg = control.openFileDialog;
            dlg.Title = Properties.Resources.OpenPDFDialog_title;
            dlg.Filter = Properties.Resources.OpenPDFDialog_Filter;
            dlg.FilterIndex = 1;
            // The dialog opens in the folder typed in nameTextBox, but only if that folder exists.
            string folder = control.nameTextBox.Text;
            if (new DirectoryInfo(folder).Exists)
                dlg.InitialDirectory = folder;
            // A file remembered from an earlier pick is kept only if it lies under the initial
            // directory; otherwise it is cleared so no file from another folder is preselected.
            // When no initial directory is set, StartsWith of an empty string is true and the name
            // is kept.
            if (!String.IsNullOrEmpty(dlg.FileName))
            {
                if (!dlg.FileName.StartsWith(dlg.InitialDirectory))
                    dlg.FileName = string.Empty;
            }

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                string filename = dlg.FileName;
                string command = control.commandTextBox.Text;
                string arguments = control.argumentsTextBox.Text;
                // Same sign encoding as SetCommandTimeout.
                int timeout = (int)control.timeoutUpDown.Value;
                if (!control.timeoutCheckBox.Checked)
                    timeout = -timeout;
                string message = string.Format(Properties.Resources.ConfirmExecution_text, command, arguments, filename);
                if (MessageBox.Show(message, Properties.Resources.ConfirmExecution_title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                {
                    control.busyExecuteLabel.Text = Properties.Resources.BusyText_running;
                    object[] parameters = { filename, command, arguments, timeout };
                    control.executeCommandWorker.RunWorkerAsync(parameters);
                }
                else
                {
                    control.executeButton.Enabled = true;
                }
            }
            else
            {
                control.executeButton.Enabled = true;
            }
        }

        /// <summary>
        /// Passes a null connection, unlike the retry path. Returns null whenever the call throws
        /// or QueryClient returns null; ShowExecuteResult treats null as "cannot connect".
        /// </summary>
        internal CommandStatus ExecuteCommandInBackground(BackgroundWorker worker, string filename, string command, string arguments, int timeout)
        {
            CommandStatus status = null;
            QueryClient client = new QueryClient();
            try
            {
                status = client.ExecuteCommand(null, command, arguments, filename, timeout);
                client.Close();
            }
            catch
            {
                client.Abort();
            }
            return status;
        }

        /// <summary>
        /// The branches are tested in order, and that order matters. FinishedNormally is only
        /// reached when IsOK is false, so it means the command ran but returned a non-success exit
        /// code. TimeoutOccurred is tested next, and anything else is reported with the service's
        /// error message.
        /// </summary>
        internal void ShowExecuteResult(CommandStatus status)
        {
            FileShareFormControl control = (FileShareFormControl)PrintDestinationControl;
            control.busyExecuteLabel.Text = string.Empty;
            control.executeButton.Enabled = true;

            string message = null;
            MessageBoxIcon icon = MessageBoxIcon.Stop;
            if (status == null)
            {
                message = Properties.Resources.Error_CannotConnectToService;
            }
            else if (status.IsOK)
            {
                message = Properties.Resources.CommandResult_success;
                // Here the file is never deleted after the command; when the checkbox is set, a
                // note saying so is appended to the message.
                if (control.deleteAfterCommandCheckbox.Checked)
                    message += "\n" + Properties.Resources.CommandResult_skipDelete;
                icon = MessageBoxIcon.Information;
            }
            else if (status.FinishedNormally)
            {
                message = string.Format(Properties.Resources.CommandResult_exitcode, status.ExitCode);
            }
            else if (status.TimeoutOccurred)
            {
                message = Properties.Resources.CommandResult_timeout;
            }
            else
            {
                message = string.Format(Properties.Resources.CommandResult_error, status.ErrorMessage);
            }
            MessageBox.Show(message, Properties.Resources.CommandExecution_title, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Points the control's watcher at the share and watches file names and last-write times.
        /// Setting Path throws for a missing or unreachable path; the catch then turns events off
        /// instead of letting the exception escape from Reload or OnShow.
        /// </summary>
        void ConfigureWatcher()
        {
            FileShare share = ((FileShareNode)this.PrintDestinationNode).PrintDestination;
            FileSystemWatcher watcher = ((FileShareFormControl)PrintDestinationControl).fileSystemWatcher;
            if (watcher != null)
            {
                try
                {
                    watcher.Path = share.UNCPath;
                    watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
                    watcher.EnableRaisingEvents = true;
                }
                catch
                {
                    watcher.EnableRaisingEvents = false;
                }
            }
        }

        /// <summary>
        /// Counts the files in the failures subfolder, giving 0 when that folder does not exist.
        /// The count becomes -1 when the share root itself is missing. For example, a reachable
        /// root with no failures folder shows the zero label and keeps Retry disabled.
        /// </summary>
        void UpdateFailuresControls()
        {
            FileShare share = ((FileShareNode)this.PrintDestinationNode).PrintDestination;
            string failuresUNC = Path.Combine(share.UNCPath, Constants.FAILURES_FOLDER);
            DirectoryInfo failuresFolder = new DirectoryInfo(failuresUNC);
            int failures = failuresFolder.Exists ? failuresFolder.GetFiles().Length : 0;

            // Checked after counting so that an unreachable root overrides the count with -1.
            DirectoryInfo rootFolder = new DirectoryInfo(share.UNCPath);
            if (!rootFolder.Exists)
                failures = -1;
            
            Label label = ((FileShareFormControl)PrintDestinationControl).failuresLabel;

            FileShareFormControl control = (FileShareFormControl)PrintDestinationControl;
            // Retry is allowed only when at least one failure exists and no batch is running.
            control.retryButton.Enabled = failures > 0 && !this.retryInProgress;
            if (failures == -1)
            {
                label.Text = Properties.Resources.FailuresLabel_unaccessible;
            }
            else if (failures == 0)
            {
                label.Text = Properties.Resources.FailuresLabel_zero;
            }
            else if (failures == 1)
            {
                label.Text = Properties.Resources.FailuresLabel_one;
            }
            else
            {
                label.Text = String.Format(Properties.Resources.FailuresLabel_multi, failures);
            }
        }

        /// <summary>
        /// Created, changed and deleted events all go to one handler that recounts failures.
        /// </summary>
        void AddWatcherHandlers()
        {
            FileSystemWatcher watcher = ((FileShareFormControl)PrintDestinationControl).fileSystemWatcher;
            if (watcher != null)
            {
                watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                watcher.Created += new FileSystemEventHandler(watcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(watcher_Changed);
            }
        }

        void RemoveWatcherHandlers()
        {
            FileSystemWatcher watcher = ((FileShareFormControl)PrintDestinationControl).fileSystemWatcher;
            if (watcher != null)
            {
                // Removing a newly built delegate works because delegates compare equal by target
                // and method, so these lines undo the three additions in AddWatcherHandlers.
                watcher.Changed -= new FileSystemEventHandler(watcher_Changed);
                watcher.Created -= new FileSystemEventHandler(watcher_Changed);
                watcher.Deleted -= new FileSystemEventHandler(watcher_Changed);
            }
        }

        /// <summary>
        /// Any change, creation or deletion reported by the watcher triggers a full recount.
        /// </summary>
        void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            UpdateFailuresControls();
        }
    }
}
