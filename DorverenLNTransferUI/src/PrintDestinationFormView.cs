/*
 * Form view that mirrors a print destination scope node into its control. On initialize it casts
 * ScopeNode and Control to the typed node and control, subscribes to ModelChange and fills the
 * name box and enabled checkbox. It refills them each time the node raises ModelChange, until
 * shutdown unsubscribes.
 */
using Microsoft.ManagementConsole;

namespace Dorveren.LN.Transfer.UI
{
    internal abstract class PrintDestinationFormView<T> : LNTransferFormView where T : PrintDestination, new()
    {
        public PrintDestinationNode<T> PrintDestinationNode { get; private set; }

        public IPrintDestinationControl<T> PrintDestinationControl { get; private set; }

        protected override void OnInitialize(AsyncStatus status)
        {
            base.OnInitialize(status);
            PrintDestinationNode = (PrintDestinationNode<T>)ScopeNode;
            PrintDestinationControl = (IPrintDestinationControl<T>)Control;

            PrintDestinationNode.ModelChange += new System.EventHandler(HandleModelChange);

            Reload();
        }

        protected override void OnShutdown(SyncStatus status)
        {
            base.OnShutdown(status);

            // Removing a newly built delegate still works, because delegate equality compares
            // target and method, so this detaches the handler added in OnInitialize.
            PrintDestinationNode.ModelChange -= new System.EventHandler(HandleModelChange);
        }

        internal virtual void Reload()
        {
            PrintDestinationControl.NameTextBox.Text = PrintDestinationNode.PrintDestinationName;
            PrintDestinationControl.EnabledCheckBox.Checked = PrintDestinationNode.IsEnabled;
        }

        internal void SetPrintDestinationEnabled(bool enabled)
        {
            PrintDestinationNode.IsEnabled = enabled;
        }

        private void HandleModelChange(object sender, System.EventArgs args)
        {
            Reload();
        }
    }
}
