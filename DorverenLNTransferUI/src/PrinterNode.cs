/*
 * Printer destination node that queries the service for the printer's status and registers the
 * printer settings form view.
 */
using Microsoft.ManagementConsole;
using System.Xml;
using System.Printing;

namespace Dorveren.LN.Transfer.UI
{
    class PrinterNode : PrintDestinationNode<Printer>
    {
        public string PrinterName { get { return PrintDestinationName; } }

        /// <summary>
        /// Makes a new service call on every read. PrintQueueStatus.None maps to a resource string,
        /// other values to their enum name, and any failure aborts the client and returns the
        /// unknown text instead of throwing.
        /// </summary>
        public override string PrintDestinationStatus
        {
            get
            {
                QueryClient client = null;
                try
                {
                    client = new QueryClient();
                    PrintQueueStatus status = client.GetPrinterStatus(this.PrintDestination.UNCPath);
                    client.Close();
                    if (status == PrintQueueStatus.None)
                        return Properties.Resources.PrintQueueStatus_None;
                    return status.ToString();
                }
                catch
                {
                    if (client != null)
                        client.Abort();
                    return Properties.Resources.PrintQueueStatus_Unknown;
                }
            }
        }

        public override void Initialize(XmlNode printerConfig)
        {
            base.Initialize(printerConfig);

            this.ImageIndex =
            this.SelectedImageIndex = Constants.ICON_INDEX_PRINTER;

            // Set up the forms view
            FormViewDescription printerFormView = new FormViewDescription();
            printerFormView.DisplayName = "Printer Settings";
            printerFormView.ViewType = typeof(PrinterFormView);
            printerFormView.ControlType = typeof(PrinterFormControl);
            this.ViewDescriptions.Add(printerFormView);
            this.ViewDescriptions.DefaultIndex = 0;
          }

        /// <summary>
        /// Sets the deleting flag before the parent connection node removes this printer.
        /// </summary>
        protected override void OnDelete(SyncStatus status)
        {
            this.IsBeingDeleted = true;
            ((ConnectionNode)this.Parent).DeletePrinterNode(this);
        }
    }
}
