using Adapter4Erp.impl.util.encryption;
using Dorveren.LN.Transfer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Dorveren.LN.Transfer.UI
{
	/// <summary>
	/// MMC form view for one connection node; every property reads and writes the node, so edits
	/// here change the node's stored model directly.
	/// </summary>
	class ConnectionFormView : LNTransferFormView
	{
		ConnectionFormControl connectionControl;
		ConnectionNode connectionNode;

        /// <summary>
        /// Cached "iu" and "ti" values from the last successfully parsed ionapi JSON; filled only
        /// by ParseIonapiJson and shown only when authentication is not Basic.
        /// </summary>
        private string baseUrlInJson;
		private string tenantInJson;

		#region Properties

		/// <summary>
		/// Gets or sets authentication type.
		/// Note: the property is only exposed for testing purposes.
		/// </summary>
		public string AuthenticationType
		{
			// A null type on the node reads as "Basic", so the combo box always gets a selection
			// and UpdateUI takes the Basic branch for unset nodes.
			get { return connectionNode.AuthenticationType == null ? "Basic" : connectionNode.AuthenticationType; }
			set
			{
				// Empty strings are stored as null so the node never holds "" for an unset value;
				// the getter maps null back.
				connectionNode.AuthenticationType = string.IsNullOrEmpty(value) ? null : value;
				UpdateUI();
			}
		}

		/// <summary>
		/// Gets or sets the base URL.
		/// Note: the property is only exposed for testing purposes.
		/// </summary>
		public string BaseURL
		{
			get { return connectionNode.BaseURL == null ? string.Empty : connectionNode.BaseURL; }
			set { connectionNode.BaseURL = string.IsNullOrEmpty(value) ? null : value; }
		}

		/// <summary>
		/// Gets or sets the enviroment.
		/// Note: the property is only exposed for testing purposes.
		/// </summary>
		public string Environment
		{
			get { return connectionNode.Environment == null ? string.Empty : connectionNode.Environment; }
			set { connectionNode.Environment = string.IsNullOrEmpty(value) ? null : value; }
		}

		/// <summary>
		/// Gets or sets the command sent in the body.
		/// Note: the property is only exposed for testing purposes.
		/// </summary>
		public string Command
		{
			get { return connectionNode.Command == null ? string.Empty : connectionNode.Command; }
			set { connectionNode.Command = string.IsNullOrEmpty(value) ? null : value; }
		}

		/// <summary>
		/// Gets or sets the username.
		/// Note: the property is only exposed for testing purposes.
		/// </summary>
		public string Username
		{
			get { return connectionNode.Username == null ? string.Empty : connectionNode.Username; }
			set { connectionNode.Username = string.IsNullOrEmpty(value) ? null : value; }
		}

		/// <summary>
		/// Gets or sets the encrypted password.
		/// Note: the property is only exposed for testing purposes.
		/// </summary>
		public string Password
		{
			get { return connectionNode.Password == null ? string.Empty : connectionNode.Password; }
			set { connectionNode.Password = string.IsNullOrEmpty(value) ? null : value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the connection is enabled or not.
		/// </summary>
		public bool IsEnabled
		{
			get { return connectionNode.IsEnabled; }
			set { connectionNode.IsEnabled = value; }
		}

		/// <summary>
		/// Gets or sets the contents of the ionapi json file.
		/// </summary>
		public string IonapiJson
		{
			get { return connectionNode.IonapiJson; }
			private set { connectionNode.IonapiJson = value; }
		}

		/// <summary>
		/// Gets or sets the ionapi file.
		/// </summary>
		public string IonapiFile
		{
			get { return connectionNode.IonapiFile; }
			set { connectionNode.IonapiFile = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether all printers should be supported or not.
		/// </summary>
		public bool UseAllPrinters
		{
			get { return connectionNode.UseAllPrinters; }
			set { connectionNode.UseAllPrinters = value; }
		}

		/// <summary>
		/// Gets or sets the polling interval.
		/// </summary>
		public int PollingInterval
		{
			get { return connectionNode.PollingInterval; }
			set { connectionNode.PollingInterval = value; }
		}

		/// <summary>
		/// Gets or sets the polling interval for s3.
		/// </summary>
		public int PollingIntervalS3
		{
			get { return connectionNode.PollingIntervalS3; }
			set { connectionNode.PollingIntervalS3 = value; }
		}

		/// <summary>
		/// Gets or sets a value that indicates if the connection should be open or closed after sending/receiving document.
		/// </summary>
		public bool KeepOpen
		{
			get { return connectionNode.KeepOpen; }
			set { connectionNode.KeepOpen = value; }
		}

		public string Context
		{
			get { return connectionNode.Context; }
		}
		#endregion

		#region Event handling

		protected override void OnInitialize(Microsoft.ManagementConsole.AsyncStatus status)
		{
			base.OnInitialize(status);

			// The casts assume this view is only attached to a ConnectionNode with a
			// ConnectionFormControl; any other pairing throws InvalidCastException here.
			this.connectionNode = (ConnectionNode)this.ScopeNode;
			this.connectionControl = (ConnectionFormControl)this.Control;

			// Must be unsubscribed in OnShutdown, or the node keeps this view alive and keeps
			// updating a closed control.
			this.connectionNode.ModelChange += new EventHandler(this.HandleModelChange);

			// The JSON must be parsed before UpdateUI so the URL and tenant boxes show the stored
			// file's values on first display.
			ParseIonapiJson(IonapiJson);
			UpdateUI();
		}

		protected override void OnShow()
		{
			base.OnShow();

			UpdateUI();
		}

		protected override void OnShutdown(Microsoft.ManagementConsole.SyncStatus status)
		{
			base.OnShutdown(status);

			// A new delegate over the same target and method compares equal, so this removes the
			// handler added in OnInitialize.
			this.connectionNode.ModelChange -= new EventHandler(this.HandleModelChange);
		}

		private void HandleModelChange(object sender, EventArgs args)
		{
			UpdateUI();
		}

		#endregion

		#region UI handling

		private void UpdateUI()
		{
			// The minimum polling interval depends on the ionapi JSON and is applied before the
			// interval values below are assigned.
			this.connectionControl.adjustMinPollInterval(Constants.MinimumPollingInterval(this.IonapiJson));

			// This should always be set
			this.connectionControl.authenticationTypeComboBox.SelectedItem = this.AuthenticationType;

			this.connectionControl.enabledCheckBox.Checked = this.IsEnabled;
			this.connectionControl.allPrintersCheckBox.Checked = this.UseAllPrinters;
			// NumericUpDown.Value throws ArgumentOutOfRangeException if the stored interval lies
			// outside the control's Minimum and Maximum.
			this.connectionControl.pollingIntervalUpDown.Value = this.PollingInterval;
			this.connectionControl.pollingIntervalS3UpDown.Value = this.PollingIntervalS3;
			this.connectionControl.keepOpenCheckBox.Checked = this.KeepOpen;
           
			// Only the fields of the active authentication type are refreshed; the other type's
			// text boxes keep whatever they last showed.
			if (AuthenticationType == "Basic")
			{
				this.connectionControl.baseURLTextBox.Text = this.BaseURL;
				this.connectionControl.environmentTextBox.Enabled = true;
				this.connectionControl.environmentTextBox.Text = this.Environment;
				this.connectionControl.commandTextBox.Text = this.Command;
				this.connectionControl.usernameTextBox.Text = this.Username;
				this.connectionControl.passwordTextBox.Text = this.Password;
			}
			else
			{
				this.connectionControl.ionapiFileTextBox.Text = this.IonapiFile;
				this.connectionControl.urlTextBox.Text = string.IsNullOrEmpty(baseUrlInJson) ? String.Empty : baseUrlInJson;
				this.connectionControl.tenantIDTextBox.Text = string.IsNullOrEmpty(tenantInJson) ? String.Empty : tenantInJson;
       
				// Runs after the tenant box is filled, because both helpers read the control
				// rather than the cached JSON values.
				UpdateEnvironmentEnabling();
                UpdatePollingIntervalS3();
            }
		}

		private void UpdateEnvironmentEnabling()
		{
			string tenant = this.connectionControl.tenantIDTextBox.Text;
			// An empty tenant or "dorveren" (any case) keeps the environment editable; any other
			// tenant clears and disables it.
			if (string.IsNullOrEmpty(tenant) || (tenant.Equals("dorveren", StringComparison.InvariantCultureIgnoreCase)))
			{
               this.connectionControl.environmentTextBox.Enabled = true;
				this.connectionControl.environmentTextBox.Text = this.Environment;
			} 
			else
			{
				this.connectionControl.environmentTextBox.Enabled = false;
				this.connectionControl.environmentTextBox.Text = string.Empty;
			}
		}

		private void UpdatePollingS3Controls(bool enabled)
		{
			this.connectionControl.pollingIntervalS3Label.Visible = enabled;
			this.connectionControl.pollingIntervalS3UpDown.Visible = enabled;
			this.connectionControl.secondsLabel2.Visible = enabled;
		}

		private void UpdatePollingIntervalS3()
		{
			// When the tenant box is hidden the S3 polling controls are hidden too, whatever the
			// flag file says.
			if (!this.connectionControl.tenantIDTextBox.Visible)
			{
				UpdatePollingS3Controls(false);
				return;
			}

			CheckS3Polling();
		}

		private void CheckS3Polling()
		{
			bool enabled = HasS3Polling();
			UpdatePollingS3Controls(enabled);
		}

		public bool HasS3Polling()
		{
			// Per-connection flag file, so two connections with different names can differ; the
			// match below is exact and case-sensitive, and trailing whitespace or a newline makes
			// it false.
			string file = "c:\\ProgramData\\Dorveren\\LN Transfer\\S3_Polling_" + this.connectionNode.Name;
			if (!System.IO.File.Exists(file))
			{
				return false;
			}

			string fileContent = System.IO.File.ReadAllText(file);

			return (fileContent != null && fileContent.Equals("true"));
		}

		#endregion

		#region Buttons

		internal void Save()
		{
			LNTransferRootNode rootNode = (LNTransferRootNode)this.connectionNode.Parent;
			rootNode.Save();
		}

		internal void Revert()
		{
			// Reloads the node from XML, then reparses the JSON so the cached URL and tenant match
			// the reverted file before the UI refreshes; an empty JSON leaves them empty.
			this.connectionNode.ReadPropertiesFromXml();
			baseUrlInJson = tenantInJson = null;
			ParseIonapiJson(IonapiJson);
			UpdateUI();


			// Cleared last so the refresh above cannot leave the snap-in marked as modified.
			this.SnapIn.IsModified = false;
		}

		internal void TestConnection()
		{
			if (!IsServiceRunning())
			{
				MessageBox.Show(Properties.Resources.ServiceNotRunning_text, Properties.Resources.ServiceNotRunning_title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// The button stays disabled for the whole synchronous call; the UI thread is blocked
			// until the service answers.
			this.connectionControl.testButton.Enabled = false;

			string result = null;
			QueryClient client = null;
			try
			{
				client = new QueryClient();

				LNConnectionData connData = GetConnectionData();

				// The service returns null on success and an error text on failure; a catch also
				// turns any client or transport error into a failure message.
				result = client.TestConnection(connData);

				client.Close();
			}
			catch
			{
				if (client != null)
					client.Abort();
				result = Properties.Resources.Error_CannotConnectToService;
			}

			// parse the result
			string message = result == null ? Properties.Resources.TestResult_success : Properties.Resources.TestResult_failure + result;
			MessageBox.Show(message, Properties.Resources.TestResult_title, MessageBoxButtons.OK, result == null ? MessageBoxIcon.Asterisk : MessageBoxIcon.Error);

			this.connectionControl.testButton.Enabled = true;
		}

		internal void UploadPrinters()
		{
			this.connectionControl.uploadPrintersButton.Enabled = false;

			string result = null;
			MessageBoxIcon icon = MessageBoxIcon.Asterisk;
			QueryClient client = null;
			try
			{
				client = new QueryClient();

				LNConnectionData connData = GetConnectionData();

				// The service reports its outcome through the ref message, which is shown with the
				// information icon whether or not it describes a failure.
				client.UploadPrinters( connData, ref result);

				icon = MessageBoxIcon.Asterisk;

				client.Close();
			}
			catch
			{
				if (client != null)
					client.Abort();
				result = Properties.Resources.Error_CannotUploadPrinters;
				icon = MessageBoxIcon.Error;
			}

			// parse the result
			string title = Properties.Resources.UploadPrinters_title;
			MessageBox.Show(result, title, MessageBoxButtons.OK, icon);

			this.connectionControl.uploadPrintersButton.Enabled = true;
		}

		LNConnectionData GetConnectionData()
		{
            return new LNConnectionData
			{
				AuthenticationType = this.AuthenticationType,
				BaseURL = this.BaseURL,
				Environment = this.Environment,
				Username = this.Username,
				EncryptedPassword = PasswordEncryption.getEncryptionPassword(this.Password),
				Command = this.Command,
				IonapiJson = this.IonapiJson,
				ConnectionName = this.connectionNode.Name,
				Context = this.Context,
			};
		}

		/// <summary>
		/// A file that cannot be read or parsed is ignored silently and the current file, JSON and
		/// display stay as they were.
		/// </summary>
		internal void ValidateIonapiFile(string fileName)
		{
			
			try
			{
				string jsonString = System.IO.File.ReadAllText(fileName);
				if ((ParseIonapiJson(jsonString)))
				{
					IonapiFile = fileName;
					IonapiJson = jsonString;

					UpdateUI();
				}
			}
			catch (Exception)
			{
			}
		}

        private bool ParseIonapiJson(string jsonString)
        {
            if (!String.IsNullOrEmpty(jsonString))
            {
                try
                {
                    // Cached values are reset once the JSON parses, so a parse error leaves the
                    // values of the JSON that is still stored.
                    JavaScriptSerializer jss = new JavaScriptSerializer();
                    Dictionary<string, object> dict = jss.Deserialize<Dictionary<string, object>>(jsonString);
                    baseUrlInJson = String.Empty;
                    tenantInJson = String.Empty;

                    object obj = null;
                    // A missing key or a non-string value yields null, which UpdateUI shows as
                    // empty text.
                    dict.TryGetValue("iu", out obj);
                    baseUrlInJson = obj as string;
                    obj = null;
					dict.TryGetValue("ti", out obj);
					tenantInJson = obj as string;
					return true;
                }
                catch
                {
                    // Use default values...
                }
            }
			// Also reached for null or empty input, in which case the cached values are left
			// untouched.
			return false;
        }

        #endregion
    }
}
