namespace Dorveren.LN.Transfer.UI
{
    partial class ConfigureLoggingDialog
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Label levelLabel;
        private System.Windows.Forms.ComboBox levelComboBox;
        private System.Windows.Forms.Label maxSizeLabel;
        private System.Windows.Forms.Label backupNumberLabel;
        private System.Windows.Forms.TextBox maxSizeTextBox;
        private System.Windows.Forms.GroupBox rotationGroupBox;
        private System.Windows.Forms.RadioButton mbRadioButton;
        private System.Windows.Forms.RadioButton kbRadioButton;
        private System.Windows.Forms.Label locationLabel;
        private System.Windows.Forms.TextBox fileLocationTextBox;
        private System.Windows.Forms.OpenFileDialog openLogFileDialog;
        private System.Windows.Forms.Button browseButton;
        private System.Windows.Forms.NumericUpDown backupNumberUpDown;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigureLoggingDialog));
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.levelLabel = new System.Windows.Forms.Label();
            this.levelComboBox = new System.Windows.Forms.ComboBox();
            this.maxSizeLabel = new System.Windows.Forms.Label();
            this.backupNumberLabel = new System.Windows.Forms.Label();
            this.maxSizeTextBox = new System.Windows.Forms.TextBox();
            this.rotationGroupBox = new System.Windows.Forms.GroupBox();
            this.backupNumberUpDown = new System.Windows.Forms.NumericUpDown();
            this.mbRadioButton = new System.Windows.Forms.RadioButton();
            this.kbRadioButton = new System.Windows.Forms.RadioButton();
            this.locationLabel = new System.Windows.Forms.Label();
            this.fileLocationTextBox = new System.Windows.Forms.TextBox();
            this.openLogFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.browseButton = new System.Windows.Forms.Button();
            this.rotationGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.backupNumberUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            resources.ApplyResources(this.okButton, "okButton");
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Name = "okButton";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // levelLabel
            // 
            resources.ApplyResources(this.levelLabel, "levelLabel");
            this.levelLabel.Name = "levelLabel";
            // 
            // levelComboBox
            // 
            this.levelComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.levelComboBox.FormattingEnabled = true;
            this.levelComboBox.Items.AddRange(new object[] {
            resources.GetString("levelComboBox.Items"),
            resources.GetString("levelComboBox.Items1"),
            resources.GetString("levelComboBox.Items2"),
            resources.GetString("levelComboBox.Items3"),
            resources.GetString("levelComboBox.Items4"),
            resources.GetString("levelComboBox.Items5")});
            resources.ApplyResources(this.levelComboBox, "levelComboBox");
            this.levelComboBox.Name = "levelComboBox";
            this.levelComboBox.SelectedIndexChanged += new System.EventHandler(this.levelComboBox_SelectedIndexChanged);
            // 
            // maxSizeLabel
            // 
            resources.ApplyResources(this.maxSizeLabel, "maxSizeLabel");
            this.maxSizeLabel.Name = "maxSizeLabel";
            // 
            // backupNumberLabel
            // 
            resources.ApplyResources(this.backupNumberLabel, "backupNumberLabel");
            this.backupNumberLabel.Name = "backupNumberLabel";
            // 
            // maxSizeTextBox
            // 
            resources.ApplyResources(this.maxSizeTextBox, "maxSizeTextBox");
            this.maxSizeTextBox.Name = "maxSizeTextBox";
            this.maxSizeTextBox.TextChanged += new System.EventHandler(this.maxSizeTextBox_TextChanged);
            // 
            // rotationGroupBox
            // 
            resources.ApplyResources(this.rotationGroupBox, "rotationGroupBox");
            this.rotationGroupBox.Controls.Add(this.backupNumberUpDown);
            this.rotationGroupBox.Controls.Add(this.mbRadioButton);
            this.rotationGroupBox.Controls.Add(this.kbRadioButton);
            this.rotationGroupBox.Controls.Add(this.maxSizeLabel);
            this.rotationGroupBox.Controls.Add(this.maxSizeTextBox);
            this.rotationGroupBox.Controls.Add(this.backupNumberLabel);
            this.rotationGroupBox.Name = "rotationGroupBox";
            this.rotationGroupBox.TabStop = false;
            // 
            // backupNumberUpDown
            // 
            resources.ApplyResources(this.backupNumberUpDown, "backupNumberUpDown");
            this.backupNumberUpDown.Name = "backupNumberUpDown";
            this.backupNumberUpDown.ValueChanged += new System.EventHandler(this.backupNumberUpDown_ValueChanged);
            // 
            // mbRadioButton
            // 
            resources.ApplyResources(this.mbRadioButton, "mbRadioButton");
            this.mbRadioButton.Name = "mbRadioButton";
            this.mbRadioButton.UseVisualStyleBackColor = true;
            this.mbRadioButton.CheckedChanged += new System.EventHandler(this.mbRadioButton_CheckedChanged);
            // 
            // kbRadioButton
            // 
            resources.ApplyResources(this.kbRadioButton, "kbRadioButton");
            this.kbRadioButton.Checked = true;
            this.kbRadioButton.Name = "kbRadioButton";
            this.kbRadioButton.TabStop = true;
            this.kbRadioButton.UseVisualStyleBackColor = true;
            this.kbRadioButton.CheckedChanged += new System.EventHandler(this.kbRadioButton_CheckedChanged);
            // 
            // locationLabel
            // 
            resources.ApplyResources(this.locationLabel, "locationLabel");
            this.locationLabel.Name = "locationLabel";
            // 
            // fileLocationTextBox
            // 
            resources.ApplyResources(this.fileLocationTextBox, "fileLocationTextBox");
            this.fileLocationTextBox.Name = "fileLocationTextBox";
            this.fileLocationTextBox.TextChanged += new System.EventHandler(this.fileLocationTextBox_TextChanged);
            // 
            // openLogFileDialog
            // 
            this.openLogFileDialog.CheckFileExists = false;
            this.openLogFileDialog.DefaultExt = "log";
            resources.ApplyResources(this.openLogFileDialog, "openLogFileDialog");
            // 
            // browseButton
            // 
            resources.ApplyResources(this.browseButton, "browseButton");
            this.browseButton.Name = "browseButton";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
            // 
            // ConfigureLoggingDialog
            // 
            this.AcceptButton = this.okButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.Controls.Add(this.browseButton);
            this.Controls.Add(this.fileLocationTextBox);
            this.Controls.Add(this.locationLabel);
            this.Controls.Add(this.rotationGroupBox);
            this.Controls.Add(this.levelComboBox);
            this.Controls.Add(this.levelLabel);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.Name = "ConfigureLoggingDialog";
            this.rotationGroupBox.ResumeLayout(false);
            this.rotationGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.backupNumberUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
