/*
 * Printer settings view that adds the printer's live status, queried through the node, to the
 * fields the base view fills.
 */
using Microsoft.ManagementConsole;
using System.Printing;

namespace Dorveren.LN.Transfer.UI
{
    class PrinterFormView : PrintDestinationFormView<Printer>
    {
        bool firstShow = true;

        internal override void Reload()
        {
            base.Reload();
            PrinterFormControl control = (PrinterFormControl)this.PrintDestinationControl;

            // printer status
            control.StatusTextBox.Text = PrintDestinationNode.PrintDestinationStatus;
        }

        protected override void OnShow()
        {
            base.OnShow();

            // The first show skips Reload; every later show reloads, so the status is queried
            // again each time.
            if (firstShow)
            {
                firstShow = false;
                return;
            }
            Reload();
        }
    }
}
