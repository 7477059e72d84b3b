/*
 * Dialog that asks for a connection ID; its OK button is switched off whenever the ID box is
 * emptied and back on once it has text.
 */
using System;
using System.Windows.Forms;

namespace Dorveren.LN.Transfer.UI
{
    public partial class AddConnectionDialog : Form
    {
        public AddConnectionDialog()
        {
            InitializeComponent();
        }

        private void ConnectionIDTextBox_TextChanged(object sender, EventArgs e)
        {
            this.okButton.Enabled = this.ConnectionIDTextBox.Text.Length > 0;
        }
    }
}
