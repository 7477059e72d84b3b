/*
 * Asks for the path of a new file share and whether existing files are overwritten, enabling OK
 * only for a non-blank path that no file share under the connection already has.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.ManagementConsole;

namespace Dorveren.LN.Transfer.UI
{
    /// <summary>
    /// Asks for the path of a new file share; OK needs a path that the connection does not have.
    /// </summary>
    public partial class AddFileShareDialog : Form
    {
        private ConnectionNode connectionNode;
        private List<string> usedNames = new List<string>();

        public AddFileShareDialog(ConnectionNode connectionNode)
        {
            this.connectionNode = connectionNode;
            InitializeComponent();
            // The used names are gathered once here, so shares added while the dialog is open are
            // not seen.
            foreach (ScopeNode node in this.connectionNode.Children)
            {
                if (node is FileShareNode)
                {
                    usedNames.Add(((FileShareNode)node).FileShareName);
                }
            }
        }

        private void uncPathText_TextChanged(object sender, EventArgs e)
        {
            // Trimmed before both tests, so spaces neither make a blank path valid nor hide a
            // duplicate; the comparison is case-sensitive.
            string path = this.uncPathText.Text.Trim();
            this.okButton.Enabled = path.Length > 0 && !usedNames.Contains(path);
        }

        private void InitializeComponent()
        {
            this.introLabel = new Label { Text = "Enter the path of the file share (\\\\server\\share, or a local folder).", Location = new Point(12, 12), Size = new Size(440, 20) };
            this.uncPathLabel = new Label { Text = "Path:", Location = new Point(12, 45), Size = new Size(60, 20) };
            this.uncPathText = new TextBox { Name = "uncPathText", Location = new Point(80, 42), Size = new Size(372, 23) };
            this.uncPathText.TextChanged += new EventHandler(this.uncPathText_TextChanged);
            this.overwriteExistingCheckBox = new CheckBox { Name = "overwriteExistingCheckBox", Text = "Overwrite existing files", Location = new Point(80, 72), Size = new Size(372, 23) };
            this.okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Enabled = false, Location = new Point(256, 108), Size = new Size(95, 28) };
            this.cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(357, 108), Size = new Size(95, 28) };
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(464, 148);
            this.Controls.AddRange(new Control[] { this.introLabel, this.uncPathLabel, this.uncPathText, this.overwriteExistingCheckBox, this.okButton, this.cancelButton });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Add file share";
            this.Name = "AddFileShareDialog";
        }

        private Label introLabel;
        private Label uncPathLabel;
        internal TextBox uncPathText;
        internal CheckBox overwriteExistingCheckBox;
        private Button okButton;
        private Button cancelButton;
    }
}
