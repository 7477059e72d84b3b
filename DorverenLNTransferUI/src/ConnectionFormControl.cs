/*
 * Edits one connection's settings inside a Microsoft Management Console form view. The
 * connection's state lives in the ConnectionFormView passed to Initialize, and this control holds
 * no copy of it. Initialize must run before any change handler fires, because every handler
 * dereferences that view. The selected authentication type decides which set of fields is visible.
 * The main polling interval decides whether the keep-open box is locked on or follows the stored
 * choice.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.ManagementConsole;

namespace Dorveren.LN.Transfer.UI
{
    /// <summary>
    /// This is the control behind the connection form view. Every edit is pushed to
    /// ConnectionFormView at once, and Save, Revert, Test and Upload are delegated to it.
    /// </summary>
    public class ConnectionFormControl : UserControl, IFormViewControl
    {
        /// <summary>
        /// Null until Initialize is called; every handler and updateKeepOpenCheckbox read it
        /// without a null check.
        /// </summary>
        private ConnectionFormView connectionFormView;
        /// <summary>
        /// Created in InitializeComponent, and the tooltip is the only component registered with
        /// it.
        /// </summary>
        private IContainer components;
        private Label baseURLLabel;
        private Label environmentLabel;
        private Label commandLabel;
        private Label usernameLabel;
        private Label passwordLabel;
        /// <summary>
        /// The editable boxes are internal, unlike their labels, so other types in this assembly
        /// can read or fill them.
        /// </summary>
        internal TextBox baseURLTextBox;
        internal TextBox environmentTextBox;
        internal TextBox commandTextBox;
        internal TextBox usernameTextBox;
        internal TextBox passwordTextBox;
        internal CheckBox enabledCheckBox;
        private Label tenantIDLabel;
        internal TextBox tenantIDTextBox;
        internal CheckBox allPrintersCheckBox;
        private Label pollingIntervalLabel;
        /// <summary>
        /// InitializeComponent gives it a range of 1 to 99999 and a starting value of 60, and
        /// adjustMinPollInterval can raise the lower bound later.
        /// </summary>
        internal NumericUpDown pollingIntervalUpDown;
        private Label secondsLabel;
        private TableLayoutPanel tableLayoutPanel1;
        private Label authenticationTypeLabel;
        private Label ionapiFileLabel;
        internal TextBox ionapiFileTextBox;
        internal ComboBox authenticationTypeComboBox;
        private Panel panel1;
        internal Button uploadPrintersButton;
        internal Button testButton;
        private Button saveButton;
        private Button revertButton;
        private Button browseButton;
        /// <summary>
        /// Shown by browseButton_Click, and only the chosen FileName is handed on.
        /// </summary>
        private OpenFileDialog openIonapiFileDialog;
        internal TextBox urlTextBox;
        private Label urlLabel;
        private ToolTip connectionFormToolTip;
        /// <summary>
        /// Disabled from construction, and only updateKeepOpenCheckbox enables it in this class, so
        /// it stays locked until the main interval first changes.
        /// </summary>
        internal CheckBox keepOpenCheckBox;
        internal Label pollingIntervalS3Label;
        internal Label secondsLabel2;
        /// <summary>
        /// InitializeComponent gives it a range of 1 to 99999 and a starting value of 5, and it is
        /// shown only in OAuth2 mode.
        /// </summary>
        internal NumericUpDown pollingIntervalS3UpDown;

        public ConnectionFormControl()
        {
            this.Dock = DockStyle.Fill;
            // The items are added after InitializeComponent, and the DropDownList style means only
            // these two strings can ever be selected.
            this.InitializeComponent();
            // These two strings must match the comparisons in authenticationTypeChanged exactly,
            // or neither field set is shown.
            this.authenticationTypeComboBox.Items.Clear();
            this.authenticationTypeComboBox.Items.Add("Basic");
            this.authenticationTypeComboBox.Items.Add("OAuth2");
            // Both values equal the designer defaults, so no ValueChanged fires before Initialize.
            // A different value here would run the handler while connectionFormView is still null
            // and throw.
            this.pollingIntervalUpDown.Value = Constants.DEFAULT_INTERVAL;
            this.pollingIntervalS3UpDown.Value = Constants.DEFAULT_INTERVAL_S3;
            this.keepOpenCheckBox.Enabled = false;
        }

        public void Initialize(FormView view)
        {
            // The cast throws InvalidCastException if the host passes any other FormView type.
            this.connectionFormView = (ConnectionFormView)view;
            // This syncs visibility with the current selection. With nothing selected, both the
            // Basic and the OAuth2 fields stay hidden.
            this.authenticationTypeChanged();
        }

        private void revertButton_Click(object sender, EventArgs e)
        {
            this.connectionFormView.Revert();
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            this.connectionFormView.Save();
        }

        private void testButton_Click(object sender, EventArgs e)
        {
            this.connectionFormView.TestConnection();
        }

        /// <summary>
        /// TextChanged also fires when code assigns Text, so loading values into these boxes writes
        /// each value straight back into the view.
        /// </summary>
        private void baseURLTextBox_TextChanged(object sender, EventArgs e)
        {
            this.connectionFormView.BaseURL = this.baseURLTextBox.Text;
        }

        private void environmentTextBox_TextChanged(object sender, EventArgs e)
        {
            this.connectionFormView.Environment = this.environmentTextBox.Text;
        }

        private void enabledCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            this.connectionFormView.IsEnabled = this.enabledCheckBox.Checked;
        }

        private void commandTextBox_TextChanged(object sender, EventArgs e)
        {
            this.connectionFormView.Command = this.commandTextBox.Text;
        }

        private void usernameTextBox_TextChanged(object sender, EventArgs e)
        {
            this.connectionFormView.Username = this.usernameTextBox.Text;
        }

        private void passwordTextBox_TextChanged(object sender, EventArgs e)
        {
            this.connectionFormView.Password = this.passwordTextBox.Text;
        }

        private void allPrintersCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            this.connectionFormView.UseAllPrinters = this.allPrintersCheckBox.Checked;
        }

        private void pollingIntervalUpDown_ValueChanged(object sender, EventArgs e)
        {
            // The explicit decimal-to-int cast drops any fractional part.
            this.connectionFormView.PollingInterval = (int)this.pollingIntervalUpDown.Value;
            // Runs after the interval is stored, so the lock test sees the value that was just
            // written.
            this.updateKeepOpenCheckbox();
        }

        private void pollingIntervalS3UpDown_ValueChanged(object sender, EventArgs e)
        {
            this.connectionFormView.PollingIntervalS3 = (int)this.pollingIntervalS3UpDown.Value;
        }

        private void keepOpenCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // While disabled, the box is forced to checked by updateKeepOpenCheckbox. This guard
            // keeps that forced value from overwriting the stored KeepOpen choice.
            if (!this.keepOpenCheckBox.Enabled)
                return;
            
            this.connectionFormView.KeepOpen = this.keepOpenCheckBox.Checked;
        }

        private void authenticationTypeComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when nothing is selected, and the cast then passes null to the
            // view.
            this.connectionFormView.AuthenticationType = (string)this.authenticationTypeComboBox.SelectedItem;
            this.authenticationTypeChanged();
        }

        private void authenticationTypeChanged()
        {
            // Environment, enabled, polling interval, keep-open and all-printers stay visible in
            // both modes. Only the fields below depend on the mode.
            bool isBasic = (string)this.authenticationTypeComboBox.SelectedItem == "Basic";
            // With no selection, both flags are false and the Basic and OAuth2 fields are all
            // hidden.
            bool isOAuth2 = (string)this.authenticationTypeComboBox.SelectedItem == "OAuth2";
            this.commandLabel.Visible = isBasic;
            this.commandTextBox.Visible = isBasic;
            this.usernameLabel.Visible = isBasic;
            this.usernameTextBox.Visible = isBasic;
            this.passwordLabel.Visible = isBasic;
            this.passwordTextBox.Visible = isBasic;
            this.baseURLLabel.Visible = isBasic;
            this.baseURLTextBox.Visible = isBasic;
            this.ionapiFileLabel.Visible = isOAuth2;
            this.ionapiFileTextBox.Visible = isOAuth2;
            this.browseButton.Visible = isOAuth2;
            this.tenantIDLabel.Visible = isOAuth2;
            this.tenantIDTextBox.Visible = isOAuth2;
            this.urlLabel.Visible = isOAuth2;
            this.urlTextBox.Visible = isOAuth2;
            // The second interval belongs to OAuth2 only, so its spinner and both labels are
            // hidden under Basic.
            this.pollingIntervalS3Label.Visible = isOAuth2;
            this.pollingIntervalS3UpDown.Visible = isOAuth2;
            this.secondsLabel2.Visible = isOAuth2;
        }

        private void uploadPrintersButton_Click(object sender, EventArgs e)
        {
            this.connectionFormView.UploadPrinters();
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            // Cancelling the dialog leaves all settings unchanged.
            if (this.openIonapiFileDialog.ShowDialog() != DialogResult.OK)
                return;
            // The read-only ionapi, tenant and URL boxes have no change handlers, so anything
            // written into them does not flow back to the view from here.
            this.connectionFormView.ValidateIonapiFile(this.openIonapiFileDialog.FileName);
        }

        private void updateKeepOpenCheckbox()
        {
            // The bound is inclusive. At 300 seconds keep-open is forced on and locked; from 301
            // the user's saved choice applies.
            if ((int)this.pollingIntervalUpDown.Value <= Constants.KEEP_OPEN_THRESHOLD)
            {
                // Disabling before checking makes the CheckedChanged handler return early, so
                // forcing the box on never touches the stored KeepOpen.
                this.keepOpenCheckBox.Enabled = false;
                this.keepOpenCheckBox.Checked = true;
            }
            else
            {
                // Checked is restored while the box is still disabled, so the guard in
                // keepOpenCheckBox_CheckedChanged skips writing the stored value straight back.
                this.keepOpenCheckBox.Checked = this.connectionFormView.KeepOpen;
                // Enabled last, so only user clicks made after this point update KeepOpen.
                this.keepOpenCheckBox.Enabled = true;
            }
        }

        /// <summary>
        /// Raises or lowers the polling interval's lower bound. minValue must not exceed the
        /// Maximum of 99999, or the Value assignment throws. Raising Value fires ValueChanged,
        /// which stores the new interval and refreshes the keep-open box.
        /// </summary>
        internal void adjustMinPollInterval(int minValue)
        {
            // Minimum is a decimal, and the explicit cast drops any fraction before the compare.
            int minimum = (int)this.pollingIntervalUpDown.Minimum;
            // Skips the work when the bound is unchanged. A lower minValue only relaxes the bound
            // and leaves Value as it is.
            if (minValue == minimum)
                return;
            // Example: with Minimum 1 and Value 60, a minValue of 120 sets Value to 120, which
            // stores 120 in the view, and then sets Minimum to 120. A minValue of 30 leaves Value
            // at 60 and only sets Minimum to 30.
            if ((int)this.pollingIntervalUpDown.Value < minValue)
                this.pollingIntervalUpDown.Value = minValue;
            this.pollingIntervalUpDown.Minimum = minValue;
        }

        /// <summary>
        /// Subscribed to Load in InitializeComponent but left empty, so loading the control adds no
        /// behaviour.
        /// </summary>
        private void ConnectionFormControl_Load(object sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // components owns the tooltip, so it is released here.
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds every control, applies the localized text and layout from resources, and places
        /// the controls on tableLayoutPanel1 in rows 0 to 14 with the buttons in panel1 on the last
        /// row. The main spinner's Value is set before its ValueChanged handler is attached, inside
        /// BeginInit and EndInit, so building the form never calls into the still-null view. The S3
        /// spinner follows the same order. The password box masks its input, and the tenant, URL
        /// and ionapi boxes are read-only and have no handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConnectionFormControl));
            this.baseURLLabel = new Label();
            this.baseURLTextBox = new TextBox();
            this.environmentLabel = new Label();
            this.environmentTextBox = new TextBox();
            this.commandLabel = new Label();
            this.commandTextBox = new TextBox();
            this.usernameLabel = new Label();
            this.usernameTextBox = new TextBox();
            this.passwordLabel = new Label();
            this.passwordTextBox = new TextBox();
            this.enabledCheckBox = new CheckBox();
            this.tenantIDLabel = new Label();
            this.tenantIDTextBox = new TextBox();
            this.allPrintersCheckBox = new CheckBox();
            this.pollingIntervalLabel = new Label();
            this.pollingIntervalUpDown = new NumericUpDown();
            this.secondsLabel = new Label();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.secondsLabel2 = new Label();
            this.pollingIntervalS3UpDown = new NumericUpDown();
            this.pollingIntervalS3Label = new Label();
            this.urlTextBox = new TextBox();
            this.ionapiFileLabel = new Label();
            this.ionapiFileTextBox = new TextBox();
            this.authenticationTypeLabel = new Label();
            this.authenticationTypeComboBox = new ComboBox();
            this.browseButton = new Button();
            this.urlLabel = new Label();
            this.panel1 = new Panel();
            this.uploadPrintersButton = new Button();
            this.testButton = new Button();
            this.saveButton = new Button();
            this.revertButton = new Button();
            this.keepOpenCheckBox = new CheckBox();
            this.openIonapiFileDialog = new OpenFileDialog();
            this.connectionFormToolTip = new ToolTip(this.components);
            this.pollingIntervalUpDown.BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.pollingIntervalS3UpDown.BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            resources.ApplyResources(this.baseURLLabel, "baseURLLabel");
            this.baseURLLabel.Name = "baseURLLabel";
            resources.ApplyResources(this.baseURLTextBox, "baseURLTextBox");
            this.tableLayoutPanel1.SetColumnSpan(this.baseURLTextBox, 3);
            this.baseURLTextBox.Name = "baseURLTextBox";
            this.baseURLTextBox.TextChanged += new EventHandler(this.baseURLTextBox_TextChanged);
            resources.ApplyResources(this.environmentLabel, "environmentLabel");
            this.environmentLabel.Name = "environmentLabel";
            resources.ApplyResources(this.environmentTextBox, "environmentTextBox");
            this.tableLayoutPanel1.SetColumnSpan(this.environmentTextBox, 3);
            this.environmentTextBox.Name = "environmentTextBox";
            this.environmentTextBox.TextChanged += new EventHandler(this.environmentTextBox_TextChanged);
            resources.ApplyResources(this.commandLabel, "commandLabel");
            this.commandLabel.Name = "commandLabel";
            resources.ApplyResources(this.commandTextBox, "commandTextBox");
            this.tableLayoutPanel1.SetColumnSpan(this.commandTextBox, 3);
            this.commandTextBox.Name = "commandTextBox";
            this.commandTextBox.TextChanged += new EventHandler(this.commandTextBox_TextChanged);
            resources.ApplyResources(this.usernameLabel, "usernameLabel");
            this.usernameLabel.Name = "usernameLabel";
            resources.ApplyResources(this.usernameTextBox, "usernameTextBox");
            this.tableLayoutPanel1.SetColumnSpan(this.usernameTextBox, 3);
            this.usernameTextBox.Name = "usernameTextBox";
            this.usernameTextBox.TextChanged += new EventHandler(this.usernameTextBox_TextChanged);
            resources.ApplyResources(this.passwordLabel, "passwordLabel");
            this.passwordLabel.Name = "passwordLabel";
            resources.ApplyResources(this.passwordTextBox, "passwordTextBox");
            this.tableLayoutPanel1.SetColumnSpan(this.passwordTextBox, 3);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.UseSystemPasswordChar = true;
            this.passwordTextBox.TextChanged += new EventHandler(this.passwordTextBox_TextChanged);
            resources.ApplyResources(this.enabledCheckBox, "enabledCheckBox");
            this.tableLayoutPanel1.SetColumnSpan(this.enabledCheckBox, 3);
            this.enabledCheckBox.Name = "enabledCheckBox";
            this.enabledCheckBox.UseVisualStyleBackColor = true;
            this.enabledCheckBox.CheckedChanged += new EventHandler(this.enabledCheckBox_CheckedChanged);
            resources.ApplyResources(this.tenantIDLabel, "tenantIDLabel");
            this.tenantIDLabel.Name = "tenantIDLabel";
            resources.ApplyResources(this.tenantIDTextBox, "tenantIDTextBox");
            this.tableLayoutPanel1.SetColumnSpan(this.tenantIDTextBox, 3);
            this.tenantIDTextBox.Name = "tenantIDTextBox";
            this.tenantIDTextBox.ReadOnly = true;
            resources.ApplyResources(this.allPrintersCheckBox, "allPrintersCheckBox");
            this.tableLayoutPanel1.SetColumnSpan(this.allPrintersCheckBox, 3);
            this.allPrintersCheckBox.Name = "allPrintersCheckBox";
            this.allPrintersCheckBox.UseVisualStyleBackColor = true;
            this.allPrintersCheckBox.CheckedChanged += new EventHandler(this.allPrintersCheckBox_CheckedChanged);
            resources.ApplyResources(this.pollingIntervalLabel, "pollingIntervalLabel");
            this.pollingIntervalLabel.Name = "pollingIntervalLabel";
            resources.ApplyResources(this.pollingIntervalUpDown, "pollingIntervalUpDown");
            this.pollingIntervalUpDown.Maximum = new Decimal(new int[4]
            {
        99999,
        0,
        0,
        0
            });
            this.pollingIntervalUpDown.Minimum = new Decimal(new int[4]
            {
        1,
        0,
        0,
        0
            });
            this.pollingIntervalUpDown.Name = "pollingIntervalUpDown";
            this.pollingIntervalUpDown.Value = new Decimal(new int[4]
            {
        60,
        0,
        0,
        0
            });
            this.pollingIntervalUpDown.ValueChanged += new EventHandler(this.pollingIntervalUpDown_ValueChanged);
            resources.ApplyResources(this.secondsLabel, "secondsLabel");
            this.tableLayoutPanel1.SetColumnSpan(this.secondsLabel, 2);
            this.secondsLabel.Name = "secondsLabel";
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.secondsLabel2, 2, 11);
            this.tableLayoutPanel1.Controls.Add(this.pollingIntervalS3UpDown, 1, 11);
            this.tableLayoutPanel1.Controls.Add(this.pollingIntervalS3Label, 0, 11);
            this.tableLayoutPanel1.Controls.Add(this.urlTextBox, 1, 9);
            this.tableLayoutPanel1.Controls.Add(this.enabledCheckBox, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.pollingIntervalUpDown, 1, 10);
            this.tableLayoutPanel1.Controls.Add(this.passwordLabel, 0, 7);
            this.tableLayoutPanel1.Controls.Add(this.pollingIntervalLabel, 0, 10);
            this.tableLayoutPanel1.Controls.Add(this.usernameTextBox, 1, 6);
            this.tableLayoutPanel1.Controls.Add(this.usernameLabel, 0, 6);
            this.tableLayoutPanel1.Controls.Add(this.commandTextBox, 1, 5);
            this.tableLayoutPanel1.Controls.Add(this.tenantIDLabel, 0, 8);
            this.tableLayoutPanel1.Controls.Add(this.environmentLabel, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.commandLabel, 0, 5);
            this.tableLayoutPanel1.Controls.Add(this.environmentTextBox, 1, 4);
            this.tableLayoutPanel1.Controls.Add(this.ionapiFileLabel, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.ionapiFileTextBox, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this.secondsLabel, 2, 10);
            this.tableLayoutPanel1.Controls.Add(this.passwordTextBox, 1, 7);
            this.tableLayoutPanel1.Controls.Add(this.tenantIDTextBox, 1, 8);
            this.tableLayoutPanel1.Controls.Add(this.baseURLLabel, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.baseURLTextBox, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.authenticationTypeLabel, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.authenticationTypeComboBox, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.browseButton, 3, 2);
            this.tableLayoutPanel1.Controls.Add(this.urlLabel, 0, 9);
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 14);
            this.tableLayoutPanel1.Controls.Add(this.allPrintersCheckBox, 0, 13);
            this.tableLayoutPanel1.Controls.Add(this.keepOpenCheckBox, 0, 12);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            resources.ApplyResources(this.secondsLabel2, "secondsLabel2");
            this.tableLayoutPanel1.SetColumnSpan(this.secondsLabel2, 2);
            this.secondsLabel2.Name = "secondsLabel2";
            resources.ApplyResources(this.pollingIntervalS3UpDown, "pollingIntervalS3UpDown");
            this.pollingIntervalS3UpDown.Maximum = new Decimal(new int[4]
            {
        99999,
        0,
        0,
        0
            });
            this.pollingIntervalS3UpDown.Minimum = new Decimal(new int[4]
            {
        1,
        0,
        0,
        0
            });
            this.pollingIntervalS3UpDown.Name = "pollingIntervalS3UpDown";
            this.pollingIntervalS3UpDown.Value = new Decimal(new int[4]
            {
        5,
        0,
        0,
        0
            });
            this.pollingIntervalS3UpDown.ValueChanged += new EventHandler(this.pollingIntervalS3UpDown_ValueChanged);
            resources.ApplyResources(this.pollingIntervalS3Label, "pollingIntervalS3Label");
            this.pollingIntervalS3Label.Name = "pollingIntervalS3Label";
            resources.ApplyResources(this.urlTextBox, "urlTextBox");
            this.tableLayoutPanel1.SetColumnSpan(this.urlTextBox, 3);
            this.urlTextBox.Name = "urlTextBox";
            this.urlTextBox.ReadOnly = true;
            resources.ApplyResources(this.ionapiFileLabel, "ionapiFileLabel");
            this.ionapiFileLabel.Name = "ionapiFileLabel";
            resources.ApplyResources(this.ionapiFileTextBox, "ionapiFileTextBox");
            this.tableLayoutPanel1.SetColumnSpan(this.ionapiFileTextBox, 2);
            this.ionapiFileTextBox.Name = "ionapiFileTextBox";
            this.ionapiFileTextBox.ReadOnly = true;
            resources.ApplyResources(this.authenticationTypeLabel, "authenticationTypeLabel");
            this.authenticationTypeLabel.Name = "authenticationTypeLabel";
            this.tableLayoutPanel1.SetColumnSpan(this.authenticationTypeComboBox, 3);
            this.authenticationTypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.authenticationTypeComboBox.FormattingEnabled = true;
            resources.ApplyResources(this.authenticationTypeComboBox, "authenticationTypeComboBox");
            this.authenticationTypeComboBox.Name = "authenticationTypeComboBox";
            this.authenticationTypeComboBox.SelectedValueChanged += new EventHandler(this.authenticationTypeComboBox_SelectedValueChanged);
            resources.ApplyResources(this.browseButton, "browseButton");
            this.browseButton.Name = "browseButton";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new EventHandler(this.browseButton_Click);
            resources.ApplyResources(this.urlLabel, "urlLabel");
            this.urlLabel.Name = "urlLabel";
            resources.ApplyResources(this.panel1, "panel1");
            this.tableLayoutPanel1.SetColumnSpan(this.panel1, 4);
            this.panel1.Controls.Add(this.uploadPrintersButton);
            this.panel1.Controls.Add(this.testButton);
            this.panel1.Controls.Add(this.saveButton);
            this.panel1.Controls.Add(this.revertButton);
            this.panel1.Name = "panel1";
            resources.ApplyResources(this.uploadPrintersButton, "uploadPrintersButton");
            this.uploadPrintersButton.Name = "uploadPrintersButton";
            this.uploadPrintersButton.UseVisualStyleBackColor = true;
            this.uploadPrintersButton.Click += new EventHandler(this.uploadPrintersButton_Click);
            resources.ApplyResources(this.testButton, "testButton");
            this.testButton.Name = "testButton";
            this.testButton.UseVisualStyleBackColor = true;
            this.testButton.Click += new EventHandler(this.testButton_Click);
            resources.ApplyResources(this.saveButton, "saveButton");
            this.saveButton.Name = "saveButton";
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new EventHandler(this.saveButton_Click);
            resources.ApplyResources(this.revertButton, "revertButton");
            this.revertButton.Name = "revertButton";
            this.revertButton.UseVisualStyleBackColor = true;
            this.revertButton.Click += new EventHandler(this.revertButton_Click);
            resources.ApplyResources(this.keepOpenCheckBox, "keepOpenCheckBox");
            this.tableLayoutPanel1.SetColumnSpan(this.keepOpenCheckBox, 3);
            this.keepOpenCheckBox.Name = "keepOpenCheckBox";
            this.connectionFormToolTip.SetToolTip(this.keepOpenCheckBox, resources.GetString("keepOpenCheckBox.ToolTip"));
            this.keepOpenCheckBox.UseVisualStyleBackColor = true;
            this.keepOpenCheckBox.CheckedChanged += new EventHandler(this.keepOpenCheckBox_CheckedChanged);
            resources.ApplyResources(this.openIonapiFileDialog, "openIonapiFileDialog");
            this.connectionFormToolTip.Tag = "";
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = nameof(ConnectionFormControl);
            this.Load += new EventHandler(this.ConnectionFormControl_Load);
            this.pollingIntervalUpDown.EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.pollingIntervalS3UpDown.EndInit();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
