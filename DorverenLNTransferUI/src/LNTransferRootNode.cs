using Microsoft.ManagementConsole;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.ServiceProcess;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dorveren.LN.Transfer.UI.Properties;
using System.Diagnostics.CodeAnalysis;
using fmbox = Microsoft.ManagementConsole.Advanced.MessageBoxParameters;

namespace Dorveren.LN.Transfer.UI
{
    /// <summary>
    /// The root scope node that holds the connection nodes and controls the transfer service.
    /// </summary>
    public class LNTransferRootNode : ScopeNode, IDisposable
    {
        /// <summary>
        /// The Add Connection action tag
        /// </summary>
        private const string TAG_ADD_CONNECTION = "AddConnection";

        /// <summary>
        /// The Start Service action tag
        /// </summary>
        private const string TAG_START_SERVICE = "StartService";

        /// <summary>
        /// The Stop Service action tag
        /// </summary>
        private const string TAG_STOP_SERVICE = "StopService";

        /// <summary>
        /// The Reload Service action tag
        /// </summary>
        private const string TAG_RELOAD_SERVICE = "ReloadService";

        /// <summary>
        /// The custom service command that makes the service reload its settings.
        /// </summary>
        private const Int32 RELOAD_COMMAND = 128;

        /// <summary>
        /// The path to the configuration file.
        /// </summary>
        private string configPath;
        
        /// <summary>
        /// The configuration document.
        /// </summary>
        private XmlDocument configDoc;

        /// <summary>
        /// The service controller to monitor and control the transfer service.
        /// </summary>
        private ServiceController serviceController;

        /// <summary>
        /// Timer to handle service status refreshes.
        /// </summary>
        private System.Timers.Timer refreshStatusTimer;

        /// <summary>
        /// Used to track disposal state. True if this object has been disposed.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Delegate to handle service status changed events.
        /// </summary>
        public delegate void ServiceStatusChanged();

        /// <summary>
        /// Occurs when the service status should be refreshed.
        /// </summary>
        public event ServiceStatusChanged StatusChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScopeNode"/> class.
        /// </summary>
        public LNTransferRootNode()
        {
            ImageIndex = 0;
            SelectedImageIndex = 0;
            DisplayName = Resources.SnapIn_title;
            FormViewDescription status = new FormViewDescription();
            status.DisplayName = "Status";
            status.ViewType = typeof(StatusFormView);
            status.ControlType = typeof(StatusFormControl);
            ViewDescriptions.Add(status);
            // Index 0 is the Status form view added just above.
            ViewDescriptions.DefaultIndex = 0;
            // Must run before the timer starts and before any Save, since it sets configPath and
            // configDoc.
            this.Initialize();
            this.AddActions();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, since no
            // SynchronizingObject is set. StatusChanged handlers therefore run off the UI thread,
            // once a second.
            refreshStatusTimer = new System.Timers.Timer(1000);
            refreshStatusTimer.AutoReset = true;
            refreshStatusTimer.Elapsed += new System.Timers.ElapsedEventHandler(refreshStatusTimer_Elapsed);
            // Started last, so the first tick comes after the configuration has been loaded.
            refreshStatusTimer.Start();
        }

        /// <summary>
        /// Refresh the service status using the refresh timer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void refreshStatusTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            OnServiceStatusChanged();
        }

        /// <summary>
        /// Notify the service status.
        /// </summary>
        internal void OnServiceStatusChanged()
        {
            if (null != StatusChanged)
            {
                StatusChanged();
            }
        }

        /// <summary>
        /// Initialization that is dependent on having access to the MMC document.
        /// </summary>
        private void Initialize()
        {
            // The assembly location is turned into a local path through Uri, so escaped characters
            // such as spaces are decoded.
            string binFolder = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath);
            String serviceFilePath = Path.Combine(binFolder, @"LNTransferService.exe");
            string configFileName = @"config\LNTransferConfig.xml";
            try
            {
                // A missing service config file, a missing key (null Settings entry) or any other
                // failure leaves the default path in place.
                configFileName = ConfigurationManager.OpenExeConfiguration(serviceFilePath).AppSettings.Settings["configFilePath"].Value;
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(configFileName)) 
            {
                configFileName = @"config\LNTransferConfig.xml";
            }
            // Path.Combine returns configFileName unchanged when it is rooted, so an absolute
            // setting overrides the bin folder.
            this.configPath = Path.Combine(binFolder, configFileName);
            Trace.TraceInformation("Using configuration file {0}", this.configPath);
            this.configDoc = new XmlDocument();
            this.Reload();
            // Runs after Reload so that a rewrite starts from the children just built from the
            // file.
            this.UpgradeConfigFile();
            // A pending reload marker is only acted on while the service is running.
            if(this.GetServiceStatus() == ServiceControllerStatus.Running) 
            {
                this.CheckRestart();
            }
        }

        /// <summary>
        /// Check if the service should be reloaded.
        /// </summary>
        private void CheckRestart() 
        {
            // Case-sensitive: only the exact string "true" counts.
            if ("true".Equals(this.configDoc.DocumentElement.GetAttribute("needRestart")))
            {
                // The prompt is deferred by a two-second UI-thread timer rather than shown inside
                // the constructor. The timer stops itself on the first tick, so the dialog appears
                // once.
                System.Windows.Forms.Timer reloadDelay = new System.Windows.Forms.Timer();
                reloadDelay.Interval = 2000;
                reloadDelay.Tick += delegate
                {
                    reloadDelay.Stop();
                    ShowReloadDialog();
                };
                reloadDelay.Start();                
            }
        }

        /// <summary>
        /// Rewrite the configuration file if it still holds cleartext ionapi content.
        /// </summary>
        private void UpgradeConfigFile()
        {
            if (!File.Exists(this.configPath))
            {
                return;
            }
            bool encode = false;
            // A raw text search: the marker is detected even inside comments or attribute values.
            // Save(false) rewrites the file from the connection nodes without asking for a service
            // reload during start-up.
            if (File.ReadAllText(this.configPath).Contains("<ionapiJson>"))
            {
                Trace.TraceInformation("Cleartext ionapi content needs to be encrypted");
                encode = true;
            }
            if (encode)
            {
                Save(false);
            }
        }

        /// <summary>
        /// Adds the actions.
        /// </summary>
        private void AddActions()
        {
            ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(
                        Resources.SnapInAction_AddConnection, 
                        Resources.SnapInAction_AddConnection_Description,
                        1 /* index of image resource in ImageList, where the image is an Add icon */,
                        TAG_ADD_CONNECTION));

            ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(
                        Resources.SnapInAction_Save, 
                        Resources.SnapInAction_Save_description,
                        3 /* index of image resource in ImageList, where the image is a Save icon */,
                        "SaveConfig"));

            ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(
                        Resources.SnapInAction_Revert, 
                        Resources.SnapInAction_Revert_description,
                        4 /* index of image resource in ImageList, where the image is a revert icon */,
                        "Revert"));
        }

        /// <summary>
        /// Called by the framework to signal that one of this node's actions has been invoked.
        /// The notification for an action has NOT been subscribed by any other action,
        /// thus this action will be executed.
        /// </summary>
        /// <param name="action">The action that was invoked.</param>
        /// <param name="status">The status of the asynchronous operation.</param>
        protected override void OnAction(Microsoft.ManagementConsole.Action action, AsyncStatus status)
        {
            // Unknown tags fall through and do nothing.
            base.OnAction(action, status);
            switch ((string)action.Tag)
            {
                case TAG_ADD_CONNECTION:
                    this.AddConnection();
                    break;
                case "SaveConfig":
                    this.Save();
                    break;
                case "Revert":
                    this.Reload();
                    break;
            }
        }

        /// <summary>
        /// Called to prompt the user to fill in an AddConnectionDialog form
        /// and add a new connection node to this snap-in's console tree.
        /// </summary>
        private void AddConnection()
        {
            // Fundamental limitation of MMC 3.0 means that we need to check for IsModified here
            // rather than in the PropertySheetHandler
            (base.SnapIn as LNTransferSnapIn).HandleIsModified();

            AddConnectionDialog add = new AddConnectionDialog();
            add.ConnectionIDTextBox.Text = string.Empty;

            // Show the dialog, and if the user okays it, 
            // add a new connection node with the entered name.
            if (base.SnapIn.Console.ShowDialog(add) == DialogResult.OK)
            {
                XmlElement newConnection = configDoc.CreateElement("connection");
                newConnection.SetAttribute("name", add.ConnectionIDTextBox.Text);
                // A new connection starts disabled.
                newConnection.SetAttribute("enabled", bool.FalseString.ToLower());
                // The element is also appended to configDoc, although Save rebuilds the document
                // from Children anyway.
                configDoc.DocumentElement.AppendChild(newConnection);
                // Add a node for the new connection.
                Children.Add(new ConnectionNode(newConnection));
                base.SnapIn.IsModified = true;
            }
            add.Dispose();
        }

        /// <summary>
        /// Remove the connection node.
        /// </summary>
        /// <param name="connectionNode">Connection node to be removed.</param>
        public void RemoveConnectionNode(ConnectionNode connectionNode) 
        {
            Children.Remove(connectionNode);
            XmlNode connectionConfig = connectionNode.ConnectionConfig;
            // Find the XML node in the configuration document that holds
            // this connection's configuration, then remove it.
            foreach (XmlNode node in this.configDoc.DocumentElement.ChildNodes)
            {
                // XmlNode.Equals is reference equality, so only the element this node was built
                // from is removed, and only the first match.
                if (node.Equals(connectionConfig))
                {
                    configDoc.DocumentElement.RemoveChild(node);
                    break;
                }
            }
            base.SnapIn.IsModified = true;
        }

        /// <summary>
        /// Loads settings from the configuration document.
        /// </summary>
        public void Reload()
        {
            Trace.TraceInformation("Load settings from configuration file");
            try
            {
                configDoc.Load(configPath);
            }
            catch (Exception e)
            {
                Trace.TraceInformation("Using empty settings due to failure when reading configuration file: {0}", e.Message);
                configDoc.LoadXml(@"<cloudPrinting/>");
            }
            // Children are matched to connection elements by name, so existing nodes are reloaded
            // in place rather than recreated. A second child with a name already in the
            // dictionary, such as one just added, is dropped with the nodes the file lacks.
            Dictionary<string, ConnectionNode> toRemove = new Dictionary<string, ConnectionNode>();
            List<ConnectionNode> duplicates = new List<ConnectionNode>();
            foreach (ConnectionNode node in Children)
            {
                if (toRemove.ContainsKey(node.Name))
                    duplicates.Add(node);
                else
                    toRemove.Add(node.Name, node);
            }
            foreach (XmlNode connectonNode in configDoc.DocumentElement.ChildNodes)
            {
                if (connectonNode.Name.Equals("connection"))
                {
                    XmlNode nameAttribute = connectonNode.Attributes.GetNamedItem("name");
                    // A connection element with no name attribute is matched under the empty name.
                    string name = nameAttribute != null? nameAttribute.Value: "";
                    // If the file holds two connections with the same name, the first reloads the
                    // existing node. The key is then gone, so the second becomes a new node.
                    if (toRemove.ContainsKey(name))
                    {
                        toRemove[name].Reload(connectonNode);
                        toRemove.Remove(name);
                    }
                    else
                    {
                        ConnectionNode newNode = new ConnectionNode(connectonNode);
                        Children.Add(newNode);
                    }
                }
            }
            // Whatever is still in the dictionary had no matching element in the file, so its node
            // is dropped.
            foreach (ConnectionNode node in toRemove.Values.Concat(duplicates))
            {
                Children.Remove(node);
            }
            toRemove.Clear();
            // The tree now mirrors the file, so there is nothing unsaved.
            base.SnapIn.IsModified = false;
        }

        /// <summary>
        /// Saves the current settings to the configuration document.
        /// </summary>
        public bool Save()
        {
            // A reload is only offered while the service is running; ExecuteCommand on a stopped
            // service throws.
            return Save(this.GetServiceStatus() == ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Saves the current settings to the configuration document.
        /// </summary>
        /// <param name="promptReload">Prompt for reload if true</param>
        private bool Save(bool promptReload)
        {
            Trace.TraceInformation("Save settings to configuration file");
            try
            {
                // Read this flag before rewriting, because XmlElement.RemoveAll in
                // rewriteConfigDocument drops the root's attributes as well as its children.
                // Without this step a saved file would lose neverS3. needRestart is not carried
                // over, so any Save clears a pending reload marker.
                bool neverS3 = "true".Equals(this.configDoc.DocumentElement.GetAttribute("neverS3"));
                this.rewriteConfigDocument();
                if (neverS3)
                {
                    this.configDoc.DocumentElement.SetAttribute("neverS3", "true");
                }
                // On success the reload prompt comes after the file is written, so the service
                // reads the new settings.
                this.configDoc.Save(this.configPath);
                if (promptReload)
                {
                    this.ShowReloadDialog();
                }
                base.SnapIn.IsModified = false;
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("Settings could not be written to configuration file: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Show the Restart confirmation dialog
        /// </summary>
        private void ShowReloadDialog()
        {
            fmbox fm = new fmbox();
            fm.Buttons = System.Windows.Forms.MessageBoxButtons.YesNo;
            fm.Caption = Resources.SnapInAction_Reload;
            fm.DefaultButton = System.Windows.Forms.MessageBoxDefaultButton.Button1;
            fm.Icon = System.Windows.Forms.MessageBoxIcon.Question;
            fm.Text = Resources.Question_reload;
            var retval = base.SnapIn.Console.ShowDialog(fm);
            if (retval == DialogResult.Yes)
            {
                ReloadService();               
            }
            else
            {
                // Declining records the pending reload straight to the file. Initialize then asks
                // again the next time the console opens with the service running.
                this.IndicateRestart();
            }
        }

        /// <summary>
        /// Indicate that the service should be reloaded.
        /// </summary>
        private void IndicateRestart() 
        {
            configDoc.DocumentElement.SetAttribute("needRestart", "true");
            configDoc.Save(configPath);
        }

        /// <summary>
        /// rewrite the config document.
        /// </summary>
        private void rewriteConfigDocument()
        {
            // RemoveAll clears attributes too, so the root comes out bare. Anything under the root
            // that is not produced by a child node's SaveToXml is not written back.
            configDoc.DocumentElement.RemoveAll();
            foreach (var child in Children)
            {
                // Every child is assumed to be a ConnectionNode. The "as" cast gives null for any
                // other kind, and SaveToXml would then fail.
                ConnectionNode node = child as ConnectionNode;
                configDoc.DocumentElement.AppendChild(node.SaveToXml());
            }
        }

        /// <summary>
        /// Start the Service.
        /// </summary>
        internal void StartService()
        {
            try
            {
                // This call also creates serviceController through GetServiceController, which
                // must happen before Start is used on the field.
                ServiceControllerStatus status = GetServiceStatus();
                // Start is skipped when the service is already running or starting, to avoid the
                // exception Start raises then.
                if (status != ServiceControllerStatus.Running && status != ServiceControllerStatus.StartPending)
                {
                    Trace.TraceInformation("Starting DorverenLNTransfer service");
                    this.serviceController.Start();                                
                }
            }
            catch (Exception e)
            {
                // Cannot start or control the service, maybe the user doesn't have 
                // administrator privileges.
                Trace.TraceError("Unable to start DorverenLNTransfer service: {0}", e.Message);
                MessageBox.Show(Resources.Error_StartService_message + e.Message, Resources.Error_StartService_title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Raised whether or not the call failed, so the status view is refreshed either way.
            OnServiceStatusChanged();
        }

        /// <summary>
        /// Stop the Service.
        /// </summary>
        internal void StopService()
        {
            try
            {
                switch (GetServiceStatus())
                {
                    // Nothing is sent when the service is already stopping or stopped. Every other
                    // state, paused and start-pending included, gets a Stop request.
                    case ServiceControllerStatus.StopPending:
                    case ServiceControllerStatus.Stopped:
                        break;
                    default:
                        Trace.TraceInformation("Stopping DorverenLNTransfer service");
                        this.GetServiceController().Stop();
                        break;
                }
            }
            catch (Exception e)
            {
                // Cannot stop or control the service, maybe the user doesn't have 
                // administrator privileges.
                Trace.TraceError("Unable to stop DorverenLNTransfer service: {0}", e.Message);
                MessageBox.Show(Resources.Error_StopService_message + e.Message, Resources.Error_StopService_title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            OnServiceStatusChanged();
        }

        /// <summary>
        /// Reload the Service.
        /// </summary>
        internal void ReloadService()
        {
            try
            {
                Trace.TraceInformation("Sending Reload command to DorverenLNTransfer service");
                this.GetServiceController().ExecuteCommand(LNTransferRootNode.RELOAD_COMMAND);
            }
            catch (Exception e)
            {
                // Cannot control the service, maybe the user doesn't have 
                // administrator privileges.
                Trace.TraceError("Unable to Reload DorverenLNTransfer: {0}", e.Message);
                MessageBox.Show(Resources.Error_ReloadService_message + e.Message, Resources.Error_ReloadService_title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            OnServiceStatusChanged();
        }

        /// <summary>
        /// Returns the service status.
        /// </summary>
        /// <returns>Service Status.</returns>
        internal ServiceControllerStatus GetServiceStatus()
        {
            // ServiceController caches Status until Refresh, so without this the value would be
            // stale.
            this.GetServiceController().Refresh();
            return this.GetServiceController().Status;
        }

        /// <summary>
        /// Returns the service display name.
        /// </summary>
        /// <returns></returns>
        internal string GetServiceDisplayName()
        {
            return this.GetServiceController().DisplayName;
        }

        /// <summary>
        /// Returns the service controller.
        /// </summary>
        /// <returns>Service Controller.</returns>
        private ServiceController GetServiceController()
        {
            if (serviceController == null)
            {
                // Created lazily and reused. The constructor does not check that the service
                // exists; reading Status throws InvalidOperationException if it is not installed.
                serviceController = new ServiceController("DorverenLNTransfer");
            }
            return serviceController;
        }

        /// <summary>
        /// Configure log levels and UDP listener
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "dialog", Justification="Needed to rereference it")]
        internal void ConfigureLogging(LogConfiguration logConfig)
        {
            ConfigureLoggingDialog dialog = new ConfigureLoggingDialog(logConfig);
            // Only OK saves the log settings; any other result calls Read on logConfig instead.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                logConfig.Save();
            }
            else
            {
                logConfig.Read();
            }
            dialog.Dispose();
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Call the internal dispose method to dispose of managed and unmanaged resources.
            Dispose(true);

            // Suppress finalization on the current object to prevent the garbage collector from calling
            // the finalizer on the current object, which no longer needs to be finalized.
            GC.SuppressFinalize(this);        
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Cleans up both manage and native resources if true.</param>
        protected virtual void Dispose(bool disposing) 
        {
            // Repeated calls are no-ops.
            if (disposed)
            {
                return;
            }
            if (disposing) 
            {
                // Release any managed and unmanaged resources.
                if (serviceController != null)
                {
                    serviceController.Dispose();
                    serviceController = null;
                }
                if (refreshStatusTimer != null) 
                {
                    // Disposing the timer stops further Elapsed callbacks and status
                    // notifications.
                    refreshStatusTimer.Dispose();
                    refreshStatusTimer = null;
                }
            }
            disposed = true;
        }

        #endregion
    }
}
