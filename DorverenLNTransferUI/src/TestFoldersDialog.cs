/*
 * Shows one result line each for the source, target and archive folder while a BackgroundWorker
 * runs the folder check off the UI thread. The constructor starts the worker at once. The helper
 * reports progress through that worker with a CompoundResult as user state, which moves the bar
 * and refreshes the labels, and the final result fills the labels again when the work ends. Close
 * stays disabled until the worker completes, whether the check succeeded or threw.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Dorveren.LN.Transfer.UI
{
    /// <summary>
    /// Runs TestFoldersHelper.ValidateFolders in the background and shows the result of the
    /// source, target and archive folder as it comes in.
    /// </summary>
    public partial class TestFoldersDialog : Form
    {
        private TestFoldersHelper helper;

        public TestFoldersDialog(TestFoldersHelper helper)
        {
            this.helper = helper;
            InitializeComponent();
            this.worker.RunWorkerAsync();
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker is passed in so the helper can report progress through it; an exception
            // thrown here arrives as e.Error in the completion handler.
            e.Result = helper.ValidateFolders(this.worker);
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.progressBar.Value = e.ProgressPercentage;
            // A user state that is not a CompoundResult gives null, which ShowResults ignores, so
            // only the bar moves.
            ShowResults(e.UserState as CompoundResult);
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The dialog can be closed while the check runs, and touching its disposed controls
            // afterwards would throw.
            if (this.IsDisposed)
            {
                return;
            }
            this.progressBar.Value = 100;
            if (e.Error != null)
            {
                Trace("Test folders failed: " + e.Error.Message);
                // On failure only the source label gets the message; the target and archive labels
                // keep their analyzing text.
                this.sourceResultLabel.Text = e.Error.Message;
            }
            else
            {
                ShowResults(e.Result as CompoundResult);
            }
            // The button is enabled only here, so the accept button, which closes the dialog with
            // DialogResult.OK, cannot do so before the check ends.
            this.closeButton.Enabled = true;
        }

        private void ShowResults(CompoundResult results)
        {
            if (results != null)
            {
                this.sourceResultLabel.Text = results.SourceResult.Message;
                this.targetResultLabel.Text = results.TargetResult.Message;
                this.archiveResultLabel.Text = results.ArchiveResult.Message;
            }
        }

        private static void Trace(string message)
        {
            System.Diagnostics.Trace.TraceError(message);
        }

        private void InitializeComponent()
        {
            this.worker = new BackgroundWorker { WorkerReportsProgress = true };
            this.worker.DoWork += new DoWorkEventHandler(this.worker_DoWork);
            this.worker.ProgressChanged += new ProgressChangedEventHandler(this.worker_ProgressChanged);
            this.worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);
            this.sourceResultLabel = AddRow("Source folder:", 12, "sourceResultLabel");
            this.targetResultLabel = AddRow("Target folder:", 40, "targetResultLabel");
            this.archiveResultLabel = AddRow("Archive folder:", 68, "archiveResultLabel");
            this.progressBar = new ProgressBar { Location = new Point(12, 100), Size = new Size(440, 18) };
            this.closeButton = new Button { Name = "closeButton", Text = "Close", DialogResult = DialogResult.OK, Enabled = false, Location = new Point(357, 128), Size = new Size(95, 28) };
            this.AcceptButton = this.closeButton;
            this.ClientSize = new Size(464, 168);
            this.Controls.AddRange(new Control[] { this.progressBar, this.closeButton });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Test folders";
            this.Name = "TestFoldersDialog";
        }

        private Label AddRow(string text, int y, string name)
        {
            // Every result label starts with the analyzing text from resources until a progress
            // report or the final result replaces it.
            Label result = new Label { Text = Properties.Resources.TestFolderStatus_analyzing, Location = new Point(130, y), Size = new Size(322, 20), Name = name };
            this.Controls.Add(new Label { Text = text, Location = new Point(12, y), Size = new Size(110, 20) });
            this.Controls.Add(result);
            return result;
        }

        private BackgroundWorker worker;
        internal Label sourceResultLabel;
        internal Label targetResultLabel;
        internal Label archiveResultLabel;
        private ProgressBar progressBar;
        private Button closeButton;
    }
}
