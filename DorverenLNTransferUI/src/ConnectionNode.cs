/*
 * Represents one connection as a node in a Management Console snap-in tree, backed by a connection
 * element of an XML configuration. ParseConfig reads the element's attributes and its
 * itemRetriever/lnConnection children into fields, and collects the printer, fileShare,
 * downloadFolder and uploadFolder elements into three sorted dictionaries. OnExpand and
 * RefreshChildNodes turn those dictionaries into child scope nodes, and AddChildNode keeps the
 * children grouped and ordered. Actions and child deletions change only the fields and
 * dictionaries in memory and set SnapIn.IsModified, while SaveToXml rebuilds the element from
 * them. Reload swaps in a new element, reparses it, reconciles the existing children and raises
 * ModelChange.
 */
using Adapter4Erp.impl.util.encryption;
using Dorveren.LN.Transfer.UI.Properties;

using Microsoft.ManagementConsole;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;
using System.Xml;

namespace Dorveren.LN.Transfer.UI
{
	/// <summary>
	/// Also implements INodeState through IsBeingDeleted, which OnDelete sets before asking the
	/// parent to remove the node.
	/// </summary>
	public class ConnectionNode : ScopeNode, INodeState
	{
		// constants
		
		// available actions
		private const string TAG_ADD_PRINTER = "AddPrinter";
		/// <summary>
		/// These tags are given to the action pane items in AddActions and matched in OnAction; the
		/// save and revert actions use literal tags instead.
		/// </summary>
		private const string TAG_ADD_FILE_SHARE = "AddFileShare";
		private const string TAG_ADD_UPLOAD_FOLDER = "AddUploadFolder";
		private const string TAG_ADD_DOWNLOAD_FOLDER = "AddDownloadFolder";
		
		/// <summary>
		/// The XML element this node reads from and writes back to; Reload replaces it and
		/// SaveToXml rewrites its content in place.
		/// </summary>
		XmlNode connectionConfig;

		// config properties
		string name = "no-name";
		/// <summary>
		/// Written back as the itemRetriever type attribute; this default stays in effect unless
		/// the config supplies a non-empty type.
		/// </summary>
		string retrieverType = "Dorveren.LN.Transfer.LN.LNPrintItemRetriever";
		string authenticationType;

		string username;
		// Only store the password in it's encrypted form.
		string encryptedPassword;
		string baseURL;
		string environment;
		string command;

		/// <summary>
		/// Held as plain text in memory; it is read from ionapiJson or, decrypted, from
		/// ionapiJsonX, and SaveToXml writes it only in the encrypted ionapiJsonX form.
		/// </summary>
		string ionapiJson;
		string ionapiFile;

		bool isEnabled = true;
		bool useAllPrinters = false;
		/// <summary>
		/// Raw stored value; the PollingInterval getter raises it to a minimum, but SaveToXml
		/// writes this field unchanged.
		/// </summary>
		int pollingInterval = Constants.DEFAULT_INTERVAL;
		int pollingIntervalS3 = Constants.DEFAULT_INTERVAL_S3;
		string context = "LN";
		bool keepOpen = true;

		/// <summary>
		/// Keyed by the printer path attribute; sorting by key fixes the order in which child nodes
		/// are created and elements are saved.
		/// </summary>
		SortedDictionary<string, XmlNode> printerConfigurations = new SortedDictionary<string, XmlNode>();
		SortedDictionary<string, XmlNode> fileShareConfigurations = new SortedDictionary<string, XmlNode>();
		/// <summary>
		/// Holds both download and upload folders keyed by name, so a download folder and an upload
		/// folder cannot share a name; the element name tells them apart.
		/// </summary>
		SortedDictionary<string, XmlNode> transferFolderConfigurations = new SortedDictionary<string, XmlNode>();

		public string AuthenticationType {
			get { return authenticationType; }
			set { authenticationType = value; }
		}

		public string BaseURL {
			get { return baseURL; }
			set { baseURL = value; }
		}

		public string Environment {
			get { return environment; }
			set { environment = value; }
		}

		public string Username {
			get { return username; }
			set { username = value; }
		}

		/// <summary>
		/// Decrypts on every read and encrypts on every write, so only ciphertext sits in the
		/// field; an empty or null value clears the field and reads back as null.
		/// </summary>
		public string Password {
			get {
				if (string.IsNullOrEmpty(encryptedPassword)) {
					return null;
				} else {
					return PasswordEncryption.getDecryptedPasswords(encryptedPassword);
				}
			}
			set {
				if (string.IsNullOrEmpty(value)) {
					encryptedPassword = null;
				} else {
					encryptedPassword = PasswordEncryption.getEncryptionPassword(value);
				}
			}
		}

		public string Command {
			get { return command; }
			set { command = value; }
		}

		public string IonapiJson {
			get { return ionapiJson; }
			set { ionapiJson = value; }
		}

		public string IonapiFile {
			get { return ionapiFile; }
			set { ionapiFile = value; }
		}

		public string Name {
			get { return name; }
			// Setting the name also refreshes DisplayName, which NodeUtils builds from the name
			// together with the enabled state.
			set {
				this.name = value;
				DisplayName = NodeUtils.GetDisplayName(this.name, this.isEnabled);
			}
		}

		public bool IsEnabled {
			get { return isEnabled; }
			// Besides this node's own display name, each printer, file share and transfer folder
			// child recomputes its display name; ReadAttributePropertiesFromXml also goes through
			// this setter.
			set {
				this.isEnabled = value;
				DisplayName = NodeUtils.GetDisplayName(this.name, this.isEnabled);

				foreach(ScopeNode child in Children  ) {
					if ( child is PrinterNode)
						((PrinterNode)child).UpdateDisplayName();
					else if ( child is FileShareNode)
						((FileShareNode)child).UpdateDisplayName();
					else if ( child is TransferFolderNode)
						((TransferFolderNode)child).UpdateDisplayName();
				}
			}
		}

		public bool UseAllPrinters {
			get { return useAllPrinters; }
			set { this.useAllPrinters = value; }
		}

		public int PollingInterval {
			// Clamps the stored value from below with a minimum derived from the current
			// ionapiJson. For example, if that minimum were 60 and the stored value 30, the getter
			// returns 60 while the field stays 30.
			get {
				int minimumPollingInterval = Constants.MinimumPollingInterval(ionapiJson);
				if (this.pollingInterval < minimumPollingInterval) {
					return minimumPollingInterval;
				} else {
					return this.pollingInterval;
				}
			}
			set { this.pollingInterval = value; }
		}

		public int PollingIntervalS3 {
			get { return this.pollingIntervalS3; }
			set { this.pollingIntervalS3 = value; }
		}

		public string Context {
			get { return context; }
			set { this.context = value; }
		}

		public bool KeepOpen {
			// Forced to true when the stored interval is at or below the threshold, whatever
			// keepOpen holds; the check uses the raw field, not the clamped PollingInterval.
			get {
				if (pollingInterval <= Constants.KEEP_OPEN_THRESHOLD) {
					return true;
				} else {
					return this.keepOpen;
				}
			}
			set { this.keepOpen = value; }
		}

		public XmlNode ConnectionConfig {
			get { return connectionConfig; }
		}

		/// <summary>
		/// ParseConfig runs before the verbs, view and actions are set up, so the name and display
		/// name are already in place when the rest of the node is configured.
		/// </summary>
		public ConnectionNode(XmlNode connectionConfig)
		{
			this.ImageIndex = 1;
			this.SelectedImageIndex = 1;
			this.connectionConfig = connectionConfig;
			ParseConfig();

			// Enable/disable http://msdn.microsoft.com/en-us/library/microsoft.managementconsole.standardverbs.aspx
			this.EnabledStandardVerbs = StandardVerbs.Refresh | StandardVerbs.Properties | StandardVerbs.Delete | StandardVerbs.Rename;
			// Add view
			FormViewDescription viewDescription = new FormViewDescription();
			viewDescription.DisplayName = "LN Connection Settings";
			// The console shows ConnectionFormView hosting ConnectionFormControl, and setting
			// DefaultIndex to 0 makes it the view opened by default.
			viewDescription.ViewType = typeof( ConnectionFormView );
			viewDescription.ControlType = typeof( ConnectionFormControl );
			this.ViewDescriptions.Add( viewDescription );
			this.ViewDescriptions.DefaultIndex = 0;

			AddActions();
		}

		void AddActions() {
			// The integer argument is each action's image index; the tag string is what OnAction
			// dispatches on.
			this.ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(Resources.SnapInAction_AddPrinter, Resources.SnapInAction_AddPrinter_description, 2, TAG_ADD_PRINTER));
			this.ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(Resources.SnapInAction_AddFileShare, Resources.SnapInAction_AddFileShare_description, 5, TAG_ADD_FILE_SHARE));
			this.ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(Resources.SnapInAction_AddDownloadFolder, Resources.SnapInAction_AddDownloadFolder_description, 6, TAG_ADD_DOWNLOAD_FOLDER));
			this.ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(Resources.SnapInAction_AddUploadFolder, Resources.SnapInAction_AddUploadFolder_description, 7, TAG_ADD_UPLOAD_FOLDER));
			this.ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(Resources.SnapInAction_Save, Resources.SnapInAction_Save_description, 3, "SaveConfig"));
			this.ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(Resources.SnapInAction_Revert, Resources.SnapInAction_Revert_description, 4, "Revert"));
		}

		void ParseConfig() {
			// The name attribute is optional; without it the node keeps its current name, which on
			// a fresh node is "no-name".
			if (connectionConfig.Attributes.GetNamedItem("name") is XmlNode nameNode) {
				Name = nameNode.Value;
			}

			// Attributes are read before the retriever element, so the enabled, polling and
			// keep-open settings apply even when there is no itemRetriever.
			ReadAttributePropertiesFromXml();

			// Without an itemRetriever element, ReadConnectionPropertiesFromXml is skipped and the
			// connection fields keep whatever values they already had.
			if (connectionConfig.SelectSingleNode("./itemRetriever") is XmlElement itemRetrieverNode) {
				string type = itemRetrieverNode.GetAttribute("type");
				if (!string.IsNullOrEmpty(type)) {
					retrieverType = type;
				}

				ReadConnectionPropertiesFromXml();
			}

			// Each dictionary is cleared and refilled so a reparse drops entries missing from the
			// new element; elements lacking the key attribute are excluded by the XPath filter,
			// and a repeated key keeps the last element.
			printerConfigurations.Clear();
			foreach (XmlNode node in connectionConfig.SelectNodes("./printer[@path]")) {
				printerConfigurations[node.Attributes["path"].Value] = node;
			}

			fileShareConfigurations.Clear();
			foreach (XmlNode node in connectionConfig.SelectNodes("./fileShare[@path]")) {
				fileShareConfigurations[node.Attributes["path"].Value] = node;
			}

			transferFolderConfigurations.Clear();
			foreach (XmlNode node in ConnectionConfig.SelectNodes("./downloadFolder[@name]")) {
				transferFolderConfigurations[node.Attributes["name"].Value] = node;
			}

			// Upload folders are read after download folders, so an upload folder whose name
			// matches a download folder replaces it in the shared dictionary.
			foreach (XmlNode node in ConnectionConfig.SelectNodes("./uploadFolder[@name]")) {
				transferFolderConfigurations[node.Attributes["name"].Value] = node;
			}
		}

		/// <summary>
		/// Reconciles the current children with the freshly parsed dictionaries without rebuilding
		/// the tree: existing children are indexed by their key, matched ones are reloaded and
		/// removed from the index, missing ones are created, and whatever is left in the indexes is
		/// removed as orphaned.
		/// </summary>
		void RefreshChildNodes() {
			Dictionary<string, PrinterNode> printerNodes = new Dictionary<string, PrinterNode>();
			Dictionary<string, FileShareNode> fileShareNodes = new Dictionary<string, FileShareNode>();
			Dictionary<string, TransferFolderNode> transferFolderNodes = new Dictionary<string, TransferFolderNode>();

			foreach(ScopeNode child in Children) {
				if ( child is PrinterNode) {
					PrinterNode printerNode = (PrinterNode)child;
					printerNodes[printerNode.PrintDestinationName] = printerNode;
				} else if ( child is FileShareNode) {
					FileShareNode fileShareNode = (FileShareNode) child;
					fileShareNodes[fileShareNode.FileShareName] = fileShareNode;
				} else if (child is TransferFolderNode) {
					TransferFolderNode folderNode = (TransferFolderNode) child;
					transferFolderNodes[folderNode.Name] = folderNode;
				}
			}

			// Matching depends on a printer child's PrintDestinationName being equal to its
			// configuration key.
			foreach(string printerName in this.printerConfigurations.Keys) {
				if ( printerNodes.ContainsKey(printerName)) {
					printerNodes[printerName].Reload(printerConfigurations[printerName]);
					printerNodes.Remove(printerName);
					continue;
				} else {
					// The node is inserted before Initialize is called and no name is passed, so
					// it lands at the end of the printer group rather than in sorted position.
					PrinterNode printerNode = new PrinterNode();
					AddChildNode(printerNode);
					printerNode.Initialize(printerConfigurations[printerName]);
				}
			}
			foreach(string fileShareName in this.fileShareConfigurations.Keys) {
				if (fileShareNodes.ContainsKey(fileShareName)) {
					fileShareNodes[fileShareName].Reload(fileShareConfigurations[fileShareName]);
					fileShareNodes.Remove(fileShareName);
					continue;
				} else {
					FileShareNode fileShareNode = new FileShareNode();
					AddChildNode(fileShareNode);
					fileShareNode.Initialize(fileShareConfigurations[fileShareName]);
				}
			}
			foreach(string folderName in this.transferFolderConfigurations.Keys) {
				if (transferFolderNodes.ContainsKey(folderName)) {
					transferFolderNodes[folderName].Reload(transferFolderConfigurations[folderName]);
					transferFolderNodes.Remove(folderName);
					continue;
				} else {
					XmlNode config = transferFolderConfigurations[folderName];
					// Any element name other than downloadFolder is treated as an upload folder
					// here, whereas OnExpand skips names it does not recognise.
					if (config.Name.Equals("downloadFolder")) {
						AddChildNode(new DownloadFolderNode(config), folderName);
					} else {
						AddChildNode(new UploadFolderNode(config), folderName);
					}
				}
			}

			// remaining nodes no longer in config
			foreach(PrinterNode orphanedNode in printerNodes.Values) {
				this.Children.Remove(orphanedNode);
			}
			foreach(FileShareNode orphanedNode in fileShareNodes.Values) {
				this.Children.Remove(orphanedNode);
			}
			foreach(TransferFolderNode orphanedNode in transferFolderNodes.Values) {
				this.Children.Remove(orphanedNode);
			}
		}

		/// <summary>
		/// Rereads the connection and attribute values from the current element without touching
		/// the child dictionaries or nodes.
		/// </summary>
		internal void ReadPropertiesFromXml() {
			ReadConnectionPropertiesFromXml();
			ReadAttributePropertiesFromXml();
		}

		void ReadConnectionPropertiesFromXml() {
			// Each missing element sets its field to null, so values from a previous parse do not
			// linger; the password element holds ciphertext, which the Password getter decrypts on
			// read.
			TryParseNodeText("./itemRetriever/lnConnection/authenticationType", ref authenticationType);
			TryParseNodeText("./itemRetriever/lnConnection/username", ref username);
			TryParseNodeText("./itemRetriever/lnConnection/password", ref encryptedPassword);
			TryParseNodeText("./itemRetriever/lnConnection/baseURL", ref baseURL);
			TryParseNodeText("./itemRetriever/lnConnection/environment", ref environment);
			TryParseNodeText("./itemRetriever/lnConnection/command", ref command);

			TryParseNodeText("./itemRetriever/lnConnection/ionapiJson", ref ionapiJson);
			TryParseNodeText("./itemRetriever/lnConnection/ionapiFile", ref ionapiFile);
			// An encrypted ionapiJsonX, when present and decryptable, overrides the plain
			// ionapiJson read just above; if decryption throws, the plain value stays.
			string encryptedIonapiJson = null;
			TryParseNodeText("./itemRetriever/lnConnection/ionapiJsonX", ref encryptedIonapiJson);
			if (encryptedIonapiJson != null) {
				try {
					IonapiJson = PasswordEncryption.getDecryptedPasswords(encryptedIonapiJson);
				} catch {
					// IonapiJson is not going to be encrypted in case someone has edited the configuration
					// by hand.
				}
			}
		}

		void ReadAttributePropertiesFromXml() {
			// Defaults are reset first, so a missing attribute means enabled and not all printers;
			// only a case-insensitive "false" disables the connection, and only a case-insensitive
			// "true" turns on allPrinters.
			this.IsEnabled = true;
			if (connectionConfig.Attributes.GetNamedItem("enabled") is XmlNode enabledNode) {
				string value = enabledNode.Value;
				if (bool.FalseString.Equals(value, StringComparison.OrdinalIgnoreCase)) {
					this.IsEnabled = false;
				}
			}
			useAllPrinters = false;
			if (connectionConfig.Attributes.GetNamedItem("allPrinters") is XmlNode allPrintersNode) {
				string value = allPrintersNode.Value;
				if (bool.TrueString.Equals(value, StringComparison.OrdinalIgnoreCase)) {
					useAllPrinters = true;
				}
			}
			// A missing or unparsable interval leaves the field unchanged, which on a fresh node
			// is the constant default and on a reparse is the previous value.
			if (connectionConfig.Attributes.GetNamedItem("pollingInterval") is XmlNode pollingIntervalNode) {
				try {
					this.pollingInterval = int.Parse(pollingIntervalNode.Value);
				} catch {
				}
			}
			if (connectionConfig.Attributes.GetNamedItem("pollingIntervalS3") is XmlNode pollingIntervalS3Node) {
				try {
					this.pollingIntervalS3 = int.Parse(pollingIntervalS3Node.Value);
				} catch {
				}
			}
			// Context keeps its previous value, "LN" on a fresh node, when the attribute is
			// absent.
			if (connectionConfig.Attributes.GetNamedItem("context") is XmlNode contextNode) {
				this.context = contextNode.Value;
			}
			// keepOpen is reset to false here, not to the field's initial true, and becomes true
			// only for a case-insensitive "true".
			this.keepOpen = false;
			if (connectionConfig.Attributes.GetNamedItem("keepOpen") is XmlNode keepOpenNode) {
				this.keepOpen = bool.TrueString.Equals(keepOpenNode.Value, StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// Rebuilds all children from the dictionaries on expand; no names are passed to
		/// AddChildNode, so each group ends up in the sorted key order in which its members are
		/// added.
		/// </summary>
		protected override void OnExpand(AsyncStatus status) {
			// add children
			this.Children.Clear();
			foreach(string printerName in this.printerConfigurations.Keys) {
				PrinterNode printerNode = new PrinterNode();
				AddChildNode(printerNode);
				printerNode.Initialize(printerConfigurations[printerName]);
			}
			foreach(string fileShareName in this.fileShareConfigurations.Keys) {
				FileShareNode fileShareNode = new FileShareNode();
				AddChildNode(fileShareNode);
				fileShareNode.Initialize(fileShareConfigurations[fileShareName]);
			}
			foreach(string folderName in transferFolderConfigurations.Keys) {
				XmlNode config = transferFolderConfigurations[folderName];
				if (config.Name.Equals("downloadFolder")) {
					AddChildNode(new DownloadFolderNode(config));
				} else if (config.Name.Equals("uploadFolder")) {
					AddChildNode(new UploadFolderNode(config));
				}
			}
		}

		/// <summary>
		/// Sets value to the element's InnerText when the XPath matches and to null when it does
		/// not; an empty element yields an empty string, not null.
		/// </summary>
		void TryParseNodeText(string xpath, ref string value) {
			if (connectionConfig.SelectSingleNode(xpath) is XmlNode node) {
				if (node.InnerText is string text) {
					value = text;
				}
			} else {
				value = null;
			}
		}

		/// <summary>
		/// The tag is the object supplied when the action was created; Revert and Save are
		/// delegated to the parent, which must be an LNTransferRootNode for the cast to succeed. An
		/// unmatched tag does nothing.
		/// </summary>
		protected override void OnAction(Microsoft.ManagementConsole.Action action, AsyncStatus status) {
			string tag = (string) action.Tag;
			if (TAG_ADD_PRINTER == tag) {
				AddPrinter();
			} else if (TAG_ADD_FILE_SHARE == tag) {
				AddFileShare();
			} else if ("Revert" == tag) {
				((LNTransferRootNode) Parent).Reload();
			} else if ("SaveConfig" == tag) {
				((LNTransferRootNode) Parent).Save();
			} else if (TAG_ADD_DOWNLOAD_FOLDER == tag) {
				AddDownloadFolder();
			} else if (TAG_ADD_UPLOAD_FOLDER == tag) {
				AddUploadFolder();
			}
		}
		
		/// <summary>
		/// On OK the new printer element is created in the owner document but only stored in the
		/// dictionary; it becomes part of the XML when SaveToXml appends it. The dialog is disposed
		/// after either outcome.
		/// </summary>
		void AddPrinter()
		{
			AddPrinterDialog dialog = new AddPrinterDialog(this);
			if (this.SnapIn.Console.ShowDialog(dialog) == DialogResult.OK) {
				string path = dialog.uncPathComboBox.Text;
				
				// add XML node in config
				XmlElement printerNode = this.connectionConfig.OwnerDocument.CreateElement("printer");
				printerNode.SetAttribute("path", path);
				// A path already in the dictionary has its element replaced.
				printerConfigurations[path] = printerNode;
				
				// add TreeNode for printer
				PrinterNode printerTreeNode = new PrinterNode(); 
				AddChildNode(printerTreeNode, path);
				printerTreeNode.Initialize(printerNode);
				SnapIn.IsModified = true;
			}
			dialog.Dispose();
		}
		
		void AddFileShare()
		{
			// ask user for file share settings
			AddFileShareDialog dialog = new AddFileShareDialog(this);
			if (this.SnapIn.Console.ShowDialog(dialog) == DialogResult.OK) {
				string uncPath = dialog.uncPathText.Text;
				bool overwriteExisting = dialog.overwriteExistingCheckBox.Checked;
				// add XML node in file share config
				XmlElement fileShareNode = this.connectionConfig.OwnerDocument.CreateElement("fileShare");
				fileShareNode.SetAttribute("path", uncPath);
				fileShareNode.SetAttribute("overwriteExisting", overwriteExisting.ToString().ToLower());
				XmlElement itemPrinterNode = this.connectionConfig.OwnerDocument.CreateElement("itemPrinter");
				itemPrinterNode.SetAttribute("type", "Dorveren.LN.Transfer.FileShareItemPrinter");
				fileShareNode.AppendChild(itemPrinterNode);
				fileShareConfigurations[uncPath] = fileShareNode;
				
				// add TreeNode for file share
				FileShareNode printerTreeNode = new FileShareNode(); 
				AddChildNode(printerTreeNode, uncPath);
				printerTreeNode.Initialize(fileShareNode);
				SnapIn.IsModified = true;
			}
			dialog.Dispose();
		}

		/// <summary>
		/// New folders start disabled. The dialog receives the existing keys, which cover both
		/// download and upload folders.
		/// </summary>
		void AddDownloadFolder() {
			((LNTransferSnapIn) SnapIn).HandleIsModified();
			AddDownloadFolderDialog dialog = new AddDownloadFolderDialog(transferFolderConfigurations.Keys.ToList());
			if (this.SnapIn.Console.ShowDialog(dialog) == DialogResult.OK) {
				string name = dialog.nameTextBox.Text;
				XmlElement downloadFolder = this.connectionConfig.OwnerDocument.CreateElement("downloadFolder");
				downloadFolder.SetAttribute("name", name);
				downloadFolder.SetAttribute("enabled", bool.FalseString.ToLower());
				// archive starts true only when AuthenticationType is exactly "Basic"; overwrite
				// starts true either way.
				downloadFolder.SetAttribute("archive", AuthenticationType == "Basic" ? bool.TrueString.ToLower() : bool.FalseString.ToLower());
				downloadFolder.SetAttribute("overwrite", bool.TrueString.ToLower());
				transferFolderConfigurations[name] = downloadFolder;

				AddChildNode(new DownloadFolderNode(downloadFolder), name);
				SnapIn.IsModified = true;
			}
			dialog.Dispose();
		}

		void AddUploadFolder() {
			((LNTransferSnapIn) SnapIn).HandleIsModified();
			AddUploadFolderDialog dialog = new AddUploadFolderDialog(transferFolderConfigurations.Keys.ToList());
			if (this.SnapIn.Console.ShowDialog(dialog) == DialogResult.OK) {
				string name = dialog.nameTextBox.Text;
				XmlElement uploadFolder = this.connectionConfig.OwnerDocument.CreateElement("uploadFolder");
				uploadFolder.SetAttribute("name", name);
				uploadFolder.SetAttribute("enabled", bool.FalseString.ToLower());
				// Unlike download folders, new upload folders get archive set to true regardless
				// of the authentication type.
				uploadFolder.SetAttribute("archive", bool.TrueString.ToLower());
				uploadFolder.SetAttribute("overwrite", bool.TrueString.ToLower());
				transferFolderConfigurations[name] = uploadFolder;

				AddChildNode(new UploadFolderNode(uploadFolder), name);
				SnapIn.IsModified = true;
			}
			dialog.Dispose();
		}

		/// <summary>
		/// Inserts a child so the order stays printers, then file shares, then transfer folders;
		/// when a name is given, it also steps back past siblings of the same kind that sort after
		/// it. Example: with children [printer b, file share x, folder m] and a new printer a,
		/// index starts at 3, skips the folder and file share down to 1, then moves to 0 because a
		/// sorts before b, giving [a, b, x, m].
		/// </summary>
		void AddChildNode(ScopeNode child, string name = null) {
			int index = this.Children.Count;
			if (child is PrinterNode) {
				while (index > 0 && (Children[index - 1] is FileShareNode || Children[index - 1] is TransferFolderNode)) {
					index--;
				}
				if (name != null) {
					// CompareTo uses culture-sensitive comparison, and stepping stops at the first
					// sibling that does not sort after the name, so the group stays sorted only if
					// it already was.
					while (index > 0 && Children[index - 1] is PrinterNode && (name.CompareTo((Children[index - 1] as PrinterNode).PrintDestinationName) < 0)) {
						index--;
					}
				}
			} else if (child is FileShareNode) {
				while (index > 0 && Children[index - 1] is TransferFolderNode) {
					index--;
				}
				if (name != null) {
					// File share siblings are compared by their PrintDestinationName here.
					while (index > 0 && Children[index - 1] is FileShareNode && (name.CompareTo((Children[index - 1] as FileShareNode).PrintDestinationName) < 0)) {
						index--;
					}
				}
			} else if (child is TransferFolderNode && name != null) {
				while (index > 0 && Children[index-1] is TransferFolderNode && (name.CompareTo((Children[index-1] as TransferFolderNode).Name) < 0)) {
					index--;
				}
			}
			this.Children.Insert(index, child);
		}

		/// <summary>
		/// Any failure, whether connecting or querying, yields an empty list instead of an error.
		/// The client is closed on success and aborted on a failure.
		/// </summary>
		internal List<string> GetAvailablePrinters() {
			// Close sits inside the try, so if Close throws, Abort is called and any printers
			// already added are still returned.
			List<string> printers = new List<string>();
			QueryClient client = null;
			try {
					client = new QueryClient();
					LNConnectionData lnConnectionData = GetLnConnectionData();
					printers.AddRange(client.GetAvailablePrinters(lnConnectionData));
					client.Close();
			} catch {
				if (client != null)
					client.Abort();
			}
			return printers;
		}
		internal LNConnectionData GetLnConnectionData() {
			// Passes the password still encrypted and the clamped PollingInterval rather than the
			// raw field.
			return new LNConnectionData(AuthenticationType, BaseURL, Environment, Username, encryptedPassword, Command, IonapiJson, Name, PollingInterval, PollingIntervalS3, Context);
		}
		protected override void OnDelete(SyncStatus status) {
			// The flag is set first so IsBeingDeleted is already true while the parent's
			// RemoveConnectionNode runs.
			IsBeingDeleted = true;
			
			((LNTransferRootNode)Parent).RemoveConnectionNode(this);
		}

		/// <summary>
		/// Empty new text leaves the name unchanged; otherwise the text goes through
		/// NodeUtils.GetBareName before being stored. IsModified is set only when the resulting
		/// name differs by ordinal comparison.
		/// </summary>
		protected override void OnRename(string newText, SyncStatus status) {
			string oldName = Name;
			if (!string.IsNullOrEmpty(newText)) {
				string newName = NodeUtils.GetBareName(newText);
				Name = newName;
			}
			if (!oldName.Equals(Name)) {
				SnapIn.IsModified = true;
			}
		}

		/// <summary>
		/// Rebuilds the element from the fields and dictionaries and returns that same element, not
		/// a copy.
		/// </summary>
		public XmlNode SaveToXml() {
			XmlDocument doc = this.connectionConfig.OwnerDocument;
			XmlElement connectionConfig = this.connectionConfig as XmlElement;

			// remove all XML child nodes
			connectionConfig.RemoveAll();

			// <connection
			connectionConfig.SetAttribute("name", this.name);
			// RemoveAll above clears the attributes as well as the child elements, so defaults are
			// expressed by omission: enabled is written only when false, and allPrinters only when
			// true.
			if (!this.isEnabled) {
				connectionConfig.SetAttribute("enabled", bool.FalseString.ToLower());
			}
			if (this.useAllPrinters) {
				connectionConfig.SetAttribute("allPrinters", bool.TrueString.ToLower());
			}
			// The raw pollingInterval is saved, not the clamped value, while keepOpen is saved
			// through the KeepOpen getter and so is written as true whenever the interval is at or
			// below the threshold.
			connectionConfig.SetAttribute("pollingInterval", this.pollingInterval.ToString());
			connectionConfig.SetAttribute("pollingIntervalS3", this.pollingIntervalS3.ToString());
			if (this.KeepOpen) {
				connectionConfig.SetAttribute("keepOpen", bool.TrueString.ToLower());
			}
			connectionConfig.SetAttribute("context", this.context);

			// <itemRetriever
			XmlElement itemRetriever = doc.CreateElement("itemRetriever");
			itemRetriever.SetAttribute("type", this.retrieverType);
			connectionConfig.AppendChild(itemRetriever);

			// <lnConnection
			XmlElement lnConnection = doc.CreateElement("lnConnection");
			itemRetriever.AppendChild(lnConnection);

			// Only the exact, case-sensitive value "OAuth2" selects the OAuth layout; any other
			// non-empty type, or no type at all, uses the credentials layout.
			bool useOAuth = false;
			// <authenticationType
			if (!string.IsNullOrEmpty(this.authenticationType)) {
				useOAuth = this.authenticationType.Equals("OAuth2");
				AddTextElement(lnConnection, "authenticationType", this.authenticationType);
			}
			// In the OAuth layout the ionapi JSON is saved encrypted as ionapiJsonX, and username,
			// password, base URL and command are not written, so they drop out of the element.
			if (useOAuth) {
				if (!string.IsNullOrEmpty(this.ionapiJson)) {
					AddTextElement(lnConnection, "ionapiJsonX", PasswordEncryption.getEncryptionPassword(ionapiJson));
				}
				if (!string.IsNullOrEmpty(this.ionapiFile)) {
					AddTextElement(lnConnection, "ionapiFile", ionapiFile);
				}
				if (!string.IsNullOrEmpty(this.environment)) {
					AddTextElement(lnConnection, "environment", environment);
				}
			} else {
				// <username
				if (!string.IsNullOrEmpty(this.username)) {
					AddTextElement(lnConnection, "username", this.username);
				}
				// <password
				if (!string.IsNullOrEmpty(this.encryptedPassword)) {
					// The password is written as the ciphertext already held, without encrypting
					// it again.
					AddTextElement(lnConnection, "password", this.encryptedPassword);
				}
				// <baseURL
				if (!string.IsNullOrEmpty(this.baseURL)) {
					AddTextElement(lnConnection, "baseURL", this.baseURL);
				}
				// <environment
				if (!string.IsNullOrEmpty(this.environment)) {
					AddTextElement(lnConnection, "environment", this.environment);
				}
				// <command
				if (!string.IsNullOrEmpty(this.command)) {
					AddTextElement(lnConnection, "command", this.command);
				}
			}

			// <printer>
			foreach (XmlNode node in this.printerConfigurations.Values) {
				connectionConfig.AppendChild(node);
			}

			// <fileShare>
			foreach (XmlNode node in this.fileShareConfigurations.Values) {
				connectionConfig.AppendChild(node);
			}

			// <transfer folders>
			foreach (XmlNode node in transferFolderConfigurations.Values) {
				connectionConfig.AppendChild(node);
			}
			return this.connectionConfig;
		}

		/// <summary>
		/// Creates the element in the parent's owner document, sets its text, appends it to the
		/// parent and returns it.
		/// </summary>
		XmlElement AddTextElement(XmlNode parent, string name, string text) {
			XmlElement textElem = parent.OwnerDocument.CreateElement(name);
			textElem.InnerText = text;
			parent.AppendChild(textElem);
			return textElem;
		}

		/// <summary>
		/// Removes both the configuration entry, looked up by the printer's PrinterName, and the
		/// tree node; the XML itself changes only at the next SaveToXml.
		/// </summary>
		internal void DeletePrinterNode(PrinterNode printerNode) {
			string printerName = printerNode.PrinterName;
			this.printerConfigurations.Remove(printerName);
			this.Children.Remove(printerNode);
			SnapIn.IsModified = true;
		}

		internal void DeleteFileShareNode(FileShareNode fileShareNode) {
			string printerName = fileShareNode.FileShareName;
			this.fileShareConfigurations.Remove(printerName);
			this.Children.Remove(fileShareNode);
			SnapIn.IsModified = true;
		}
		
		internal void DeleteTransferFolderNode(TransferFolderNode folderNode) {
			string folderName = folderNode.Name;
			this.transferFolderConfigurations.Remove(folderName);
			this.Children.Remove(folderNode);
			SnapIn.IsModified = true;
		}

		/// <summary>
		/// Only the new name is checked: it must be non-empty and not already used by any download
		/// or upload folder; oldName is not consulted.
		/// </summary>
		internal bool CanRenameTransferFolderNode(string oldName, string newName) {
			return !string.IsNullOrEmpty(newName) && !transferFolderConfigurations.ContainsKey(newName);
		}

		/// <summary>
		/// Does nothing when newName is taken or oldName is unknown; otherwise it updates the
		/// element's name attribute and re-keys the entry, which moves it to its sorted position
		/// for saving.
		/// </summary>
		internal void DoRenameTransferFolderName(string oldName, string newName) {
			if (!transferFolderConfigurations.ContainsKey(newName)) {
				XmlNode folderConfig = null;
				if (transferFolderConfigurations.TryGetValue(oldName, out folderConfig)) {
					transferFolderConfigurations.Remove(oldName);
					((XmlElement) folderConfig).SetAttribute("name", newName);
					transferFolderConfigurations.Add(newName, folderConfig);
					SnapIn.IsModified = true;
				}
			}
		}

		// Reload the entire Connection node, including its printers/fileshares.
		internal void Reload(XmlNode connectionConfig) {
			// The order matters: parsing must refill the dictionaries before RefreshChildNodes
			// matches children against them, and observers are notified only after both steps.
			this.connectionConfig = connectionConfig;
			ParseConfig();
			RefreshChildNodes();
			OnModelChange();
		}

		// event mechanism for microsoft management console models
		// http://msdn.microsoft.com/en-us/library/microsoft.managementconsole.observermanager.aspx
		public event EventHandler ModelChange;
		/// <summary>
		/// Raised only from Reload; when there are no subscribers, nothing happens.
		/// </summary>
		void OnModelChange() {
			if (ModelChange != null) {
				ModelChange(this, EventArgs.Empty);
			}
		}

		// implementation of INodeState
		private bool isBeingDeleted = false;
		
		public bool IsBeingDeleted
		{
			get { return isBeingDeleted; }
			set { isBeingDeleted = value; }
		}
	}
}
