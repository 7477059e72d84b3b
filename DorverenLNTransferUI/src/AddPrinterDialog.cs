/*
 * Dialog for choosing a printer to add under a connection, checking each typed name as the user
 * types. The constructor first records the print destinations already used by the connection's
 * printer children. It then lists the locally installed printers and starts a background fetch of
 * the connection's own printers. When that fetch completes, the list is rebuilt on the UI thread
 * with remote names first, then local ones, and whatever the user had typed is kept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Printing;
using System.Drawing.Printing;
using Microsoft.ManagementConsole;

namespace Dorveren.LN.Transfer.UI
{
    public partial class AddPrinterDialog : Form
    {
        /// <summary>
        /// Connection whose children give the used names and which supplies the remote printer
        /// list.
        /// </summary>
        private ConnectionNode connectionNode;

        /// <summary>
        /// Print destination names already taken, used both to block duplicates and to prune the
        /// fetched list.
        /// </summary>
        private List<string> usedNames = new List<string>();

        /// <summary>
        /// InitializeComponent must run first so the combo box exists, and used names must be
        /// filled before the worker starts because its completion handler reads them.
        /// </summary>
        public AddPrinterDialog(ConnectionNode connectionNode)
        {
            this.connectionNode = connectionNode;

            InitializeComponent();
            FillUsedNames();
            AddLocalPrinters();
            this.printersRetriever.RunWorkerAsync();
        }

        private void FillUsedNames()
        {
            foreach (ScopeNode node in this.connectionNode.Children)
            {
                if (node as PrinterNode != null)
                {
                    string printerName = (node as PrinterNode).PrintDestinationName;
                    usedNames.Add(printerName);
                }
            }
        }

        private void AddLocalPrinters()
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                this.uncPathComboBox.Items.Add(printer);
            }
        }

        /// <summary>
        /// Sets OK from the typed text. A UNC path must start with two backslashes, not end with
        /// one, parse as a UNC Uri with exactly two segments, and not already be used; for example
        /// \\srv\lp1 gives the segments "/" and "lp1" and passes, while \\srv\a\b gives three and
        /// fails.
        /// </summary>
        private void uncPathComboBox_TextChanged(object sender, EventArgs e)
        {
            bool isValid = false;
            if (this.uncPathComboBox.Text.StartsWith(@"\\"))
            {
                if (!this.uncPathComboBox.Text.EndsWith(@"\"))
                {
                    try
                    {
                        Uri uri = new Uri(this.uncPathComboBox.Text);
                        if (uri.IsUnc && uri.Segments.Length == 2)
                        {
                            isValid = !usedNames.Contains(this.uncPathComboBox.Text);
                        }
                    }
                    catch { }
                }
            }
            else
            {
                // Any other text must match an installed printer name ignoring case; the duplicate
                // check is also case-insensitive here, unlike the ordinal one for UNC paths.
                foreach (var printer in PrinterSettings.InstalledPrinters)
                {
                    if (((string)printer).ToLower().Equals(this.uncPathComboBox.Text.ToLower()))
                    {
                        isValid = !usedNames.Contains(this.uncPathComboBox.Text, StringComparer.OrdinalIgnoreCase);
                    }
                }
            }
            this.okButton.Enabled = isValid;
        }

        /// <summary>
        /// Runs off the UI thread, so it only fetches and leaves every control untouched.
        /// </summary>
        private void printersRetriever_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = this.connectionNode.GetAvailablePrinters();
        }

        private void printersRetriever_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // The dialog may already be closed when the fetch finishes.
            if (this.uncPathComboBox.IsDisposed)
            {
                return;
            }
            // Anything that is not a List<string> becomes null, and the combo box is then left as
            // it is.
            List<string> availablePrinters = e.Result as List<string>;
            InsertPrintersInCombobox(availablePrinters);
        }

        private void InsertPrintersInCombobox(List<String> availablePrinters)
        {
            if (availablePrinters != null && availablePrinters.Count > 0)
            {
                foreach (string value in usedNames)
                {
                    // Remove drops only the first exact, case-sensitive match.
                    availablePrinters.Remove(value);
                }
                string selected = this.uncPathComboBox.Text;
                // Clearing the items rebuilds the list in order, remote printers first and local
                // ones after, so the typed text is saved beforehand.
                this.uncPathComboBox.Items.Clear();
                this.uncPathComboBox.Items.AddRange(availablePrinters.ToArray());
                AddLocalPrinters();

                // Clearing the selection before restoring the text keeps the list from snapping to
                // an item, and the caret is then put after the last typed character.
                this.uncPathComboBox.SelectedIndex = -1;
                this.uncPathComboBox.Text = selected;
                this.uncPathComboBox.Select(selected.Length, 0);
            }
        }
    }
}
