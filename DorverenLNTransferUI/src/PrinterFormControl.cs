namespace Dorveren.LN.Transfer.UI
{
    using System;
    using System.Windows.Forms;
    using System.ComponentModel;
    using System.Drawing;

    /// <summary>
    /// Provides the form for configuring Printers
    /// </summary>
    public class PrinterFormControl : UserControl, Microsoft.ManagementConsole.IFormViewControl, IPrintDestinationControl<Printer>
    {
        private PrinterFormView printerFormView;

        #region Inherited method overrides
        public PrinterFormControl()
        {
            this.Dock = DockStyle.Fill;
            InitializeComponent();
        }
        #endregion

        #region Events
        private void refreshButton_Click(object sender, EventArgs e)
        {
            printerFormView.Reload();
        }
        #endregion

        public void Initialize(Microsoft.ManagementConsole.FormView view)
        {
            printerFormView = (PrinterFormView)view;
        }

        private void enabledCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            printerFormView.SetPrintDestinationEnabled(enabledCheckBox.Checked);
        }

        #region IPrintDestinationControl<Printer> Members
        public CheckBox EnabledCheckBox
        {
            get { return enabledCheckBox; }
            set { enabledCheckBox = value; }
        }
        public TextBox NameTextBox
        {
            get { return nameTextBox; }
            set { nameTextBox = value; }
        }
        public TextBox StatusTextBox
        {
            get { return statusTextBox; }
            set { statusTextBox = value; }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PrinterFormControl));
            this.nameLabel = new System.Windows.Forms.Label();
            this.statusLabel = new System.Windows.Forms.Label();
            this.nameTextBox = new System.Windows.Forms.TextBox();
            this.statusTextBox = new System.Windows.Forms.TextBox();
            this.refreshButton = new System.Windows.Forms.Button();
            this.enabledCheckBox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // nameLabel
            // 
            resources.ApplyResources(this.nameLabel, "nameLabel");
            this.nameLabel.Name = "nameLabel";
            // 
            // statusLabel
            // 
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.Name = "statusLabel";
            // 
            // nameTextBox
            // 
            resources.ApplyResources(this.nameTextBox, "nameTextBox");
            this.nameTextBox.Name = "nameTextBox";
            this.nameTextBox.ReadOnly = true;
            this.nameTextBox.TabStop = false;
            // 
            // statusTextBox
            // 
            resources.ApplyResources(this.statusTextBox, "statusTextBox");
            this.statusTextBox.Name = "statusTextBox";
            this.statusTextBox.ReadOnly = true;
            this.statusTextBox.TabStop = false;
            // 
            // refreshButton
            // 
            resources.ApplyResources(this.refreshButton, "refreshButton");
            this.refreshButton.Name = "refreshButton";
            this.refreshButton.UseVisualStyleBackColor = true;
            this.refreshButton.Click += new System.EventHandler(this.refreshButton_Click);
            // 
            // enabledCheckBox
            // 
            resources.ApplyResources(this.enabledCheckBox, "enabledCheckBox");
            this.enabledCheckBox.Checked = true;
            this.enabledCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.enabledCheckBox.Name = "enabledCheckBox";
            this.enabledCheckBox.UseVisualStyleBackColor = true;
            this.enabledCheckBox.CheckedChanged += new System.EventHandler(this.enabledCheckBox_CheckedChanged);
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.enabledCheckBox);
            this.Controls.Add(this.refreshButton);
            this.Controls.Add(this.statusTextBox);
            this.Controls.Add(this.nameTextBox);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.nameLabel);
            this.Name = "PrinterFormControl";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.ComponentModel.IContainer components;
        private Label nameLabel;
        private Label statusLabel;
        internal TextBox nameTextBox;
        internal TextBox statusTextBox;
        private Button refreshButton;
        internal CheckBox enabledCheckBox;
    }
}
