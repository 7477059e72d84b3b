/*
 * Shows a Windows service's display name, status and log file path in an MMC form, and passes
 * start, stop, reload and logging actions to the root scope node. OnInitialize casts the scope
 * node and control, subscribes to the node's status event, then fills fields and buttons;
 * OnShutdown unsubscribes. Status events refresh only the buttons and status text.
 */
using Microsoft.ManagementConsole;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;

namespace Dorveren.LN.Transfer.UI
{
    internal class StatusFormView : LNTransferFormView
    {
        private LogConfiguration logConfig = new LogConfiguration();
        private LNTransferRootNode rootNode;
        private StatusFormControl statusControl;

        protected override void OnInitialize(AsyncStatus status)
        {
            base.OnInitialize(status);

            // These casts throw if the view is attached to another node or control type.
            rootNode = (LNTransferRootNode)ScopeNode;
            statusControl = (StatusFormControl)Control;

            rootNode.StatusChanged += new LNTransferRootNode.ServiceStatusChanged(rootNode_StatusChanged);

            UpdateControlValues();
            UpdateControlButtons();
        }

        protected override void OnShutdown(SyncStatus status)
        {
            base.OnShutdown(status);

            // A fresh delegate still removes the earlier one, because delegates compare by target
            // and method.
            rootNode.StatusChanged -= new LNTransferRootNode.ServiceStatusChanged(rootNode_StatusChanged);
        }

        private void rootNode_StatusChanged()
        {
            UpdateControlButtons();
            statusControl.serviceStatusTextBox.Text = rootNode.GetServiceStatus().ToString();
        }

        #region internals for the UI actions
        internal void StartService()
        {
            rootNode.StartService();
        }

        internal void StopService()
        {
            rootNode.StopService();
        }

        internal void ReloadService()
        {
            rootNode.ReloadService();
        }

        internal void ViewLogfile()
        {
            FileInfo logfile = new FileInfo(logConfig.LogFile);
            // The file is created empty so Process.Start has something to open; Dispose releases
            // the handle that Create returns.
            if (!logfile.Exists)
            {
                logfile.Create().Dispose();
            }

            System.Diagnostics.Process.Start(logConfig.LogFile);
        }

        internal void ConfigureLogging()
        {
            rootNode.ConfigureLogging(logConfig);
            // Refreshing here lets the log path box show any change made through logConfig.
            UpdateControlValues();
        }
        #endregion

        #region private operations
        private void UpdateControlValues()
        {
            statusControl.serviceNameTextBox.Text = rootNode.GetServiceDisplayName();
            statusControl.serviceStatusTextBox.Text = rootNode.GetServiceStatus().ToString();
            statusControl.logfileTextBox.Text = logConfig.LogFile;
        }

        private void UpdateControlButtons()
        {
            ServiceControllerStatus status = rootNode.GetServiceStatus();
            // Pending or paused states leave all three buttons disabled.
            statusControl.stopButton.Enabled = (status == ServiceControllerStatus.Running);
            statusControl.startButton.Enabled = (status == ServiceControllerStatus.Stopped);
            statusControl.reloadButton.Enabled = (status == ServiceControllerStatus.Running);
        }
        #endregion
    }
}
