namespace Dorveren.LN.Transfer.UI
{
    partial class AddConnectionDialog
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label introLabel;
        private System.Windows.Forms.Label ConnectionIDLabel;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
        internal System.Windows.Forms.TextBox ConnectionIDTextBox;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddConnectionDialog));
            this.introLabel = new System.Windows.Forms.Label();
            this.ConnectionIDTextBox = new System.Windows.Forms.TextBox();
            this.ConnectionIDLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // introLabel
            // 
            resources.ApplyResources(this.introLabel, "introLabel");
            this.introLabel.Name = "introLabel";
            // 
            // ConnectionIDTextBox
            // 
            resources.ApplyResources(this.ConnectionIDTextBox, "ConnectionIDTextBox");
            this.ConnectionIDTextBox.Name = "ConnectionIDTextBox";
            this.ConnectionIDTextBox.TextChanged += new System.EventHandler(this.ConnectionIDTextBox_TextChanged);
            // 
            // ConnectionIDLabel
            // 
            resources.ApplyResources(this.ConnectionIDLabel, "ConnectionIDLabel");
            this.ConnectionIDLabel.Name = "ConnectionIDLabel";
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            resources.ApplyResources(this.okButton, "okButton");
            this.okButton.Name = "okButton";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.CausesValidation = false;
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // AddConnectionDialog
            // 
            this.AcceptButton = this.okButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.ConnectionIDLabel);
            this.Controls.Add(this.ConnectionIDTextBox);
            this.Controls.Add(this.introLabel);
            this.Name = "AddConnectionDialog";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
