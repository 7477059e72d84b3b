/*
 * Asks for a name for a new download folder, or through AddUploadFolderDialog an upload folder,
 * and allows OK only for a non-blank name that is not in existingNames.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Dorveren.LN.Transfer.UI
{
    /// <summary>
    /// Asks for the name of a new download folder; OK needs a name that no folder of the
    /// connection has.
    /// </summary>
    public partial class AddDownloadFolderDialog : Form
    {
        private List<string> existingNames;

        public AddDownloadFolderDialog(List<string> existingNames)
        {
            this.existingNames = existingNames;
            InitializeComponent();
            this.Text = "Add download folder";
        }

        private void nameTextBox_TextChanged(object sender, EventArgs e)
        {
            // Runs on each edit; blanks alone keep OK disabled, and the duplicate test uses the
            // text as typed with case-sensitive List.Contains.
            this.okButton.Enabled = this.nameTextBox.Text.Trim().Length > 0 && !existingNames.Contains(this.nameTextBox.Text);
        }

        private void InitializeComponent()
        {
            this.nameLabel = new Label { Text = "Name:", Location = new Point(12, 15), Size = new Size(60, 20) };
            this.nameTextBox = new TextBox { Name = "nameTextBox", Location = new Point(80, 12), Size = new Size(300, 23) };
            this.nameTextBox.TextChanged += new EventHandler(this.nameTextBox_TextChanged);
            this.okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Enabled = false, Location = new Point(184, 48), Size = new Size(95, 28) };
            this.cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(285, 48), Size = new Size(95, 28) };
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(392, 88);
            this.Controls.AddRange(new Control[] { this.nameLabel, this.nameTextBox, this.okButton, this.cancelButton });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
        }

        private Label nameLabel;
        internal TextBox nameTextBox;
        private Button okButton;
        private Button cancelButton;
    }

    /// <summary>
    /// The same dialog for a new upload folder.
    /// </summary>
    public class AddUploadFolderDialog : AddDownloadFolderDialog
    {
        public AddUploadFolderDialog(List<string> existingNames) : base(existingNames)
        {
            // Runs after the base constructor, so this title replaces the download one.
            this.Text = "Add upload folder";
        }
    }
}
