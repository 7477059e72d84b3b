/*
 * Hosts, inside a Microsoft Management Console form view, a panel of read-only service name,
 * status and log file text boxes above a row of buttons, and forwards every button click to the
 * StatusFormView it is bound to. Initialize must run before any click, because each handler calls
 * through the view stored there, which is null until then.
 */
namespace Dorveren.LN.Transfer.UI
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// Provides the form that shows the service and its log file, with the buttons that control
    /// them.
    /// </summary>
    public class StatusFormControl : UserControl, Microsoft.ManagementConsole.IFormViewControl
    {
        private StatusFormView statusFormView;

        public StatusFormControl()
        {
            this.Dock = DockStyle.Fill;
            InitializeComponent();
        }

        public void Initialize(Microsoft.ManagementConsole.FormView view)
        {
            // The cast throws InvalidCastException if this control is bound to a FormView that is
            // not a StatusFormView.
            statusFormView = (StatusFormView)view;
        }

        #region Events
        private void startButton_Click(object sender, EventArgs e)
        {
            statusFormView.StartService();
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            statusFormView.StopService();
        }

        private void reloadButton_Click(object sender, EventArgs e)
        {
            statusFormView.ReloadService();
        }

        private void viewLogfileButton_Click(object sender, EventArgs e)
        {
            statusFormView.ViewLogfile();
        }

        private void configureLoggingButton_Click(object sender, EventArgs e)
        {
            statusFormView.ConfigureLogging();
        }
        #endregion

        /// <summary>
        /// The buttons are added before the table because WinForms docks the control added last
        /// first, so the table ends up at the top with the buttons below it. Only the start, stop
        /// and reload buttons are kept in fields.
        /// </summary>
        private void InitializeComponent()
        {
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.serviceNameTextBox = AddRow(table, "Service:", "serviceNameTextBox");
            this.serviceStatusTextBox = AddRow(table, "Status:", "serviceStatusTextBox");
            this.logfileTextBox = AddRow(table, "Log file:", "logfileTextBox");

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
            this.startButton = AddButton(buttons, "Start", this.startButton_Click);
            this.stopButton = AddButton(buttons, "Stop", this.stopButton_Click);
            this.reloadButton = AddButton(buttons, "Reload", this.reloadButton_Click);
            AddButton(buttons, "View log file", this.viewLogfileButton_Click);
            AddButton(buttons, "Configure logging...", this.configureLoggingButton_Click);

            this.Controls.Add(buttons);
            this.Controls.Add(table);
            this.Name = "StatusFormControl";
        }

        /// <summary>
        /// Each call adds a label and then a text box, so with two columns every call fills exactly
        /// one row. The label sits in the auto-sized column and the box stretches across the rest.
        /// </summary>
        private static TextBox AddRow(TableLayoutPanel table, string label, string name)
        {
            TextBox textBox = new TextBox { Name = name, ReadOnly = true, TabStop = false, Dock = DockStyle.Fill };
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(textBox);
            return textBox;
        }

        private static Button AddButton(FlowLayoutPanel panel, string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true, UseVisualStyleBackColor = true };
            button.Click += click;
            panel.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// These are internal, so other code in this assembly can set them; nothing in this class
        /// writes their text or state.
        /// </summary>
        internal TextBox serviceNameTextBox;
        internal TextBox serviceStatusTextBox;
        internal TextBox logfileTextBox;
        internal Button startButton;
        internal Button stopButton;
        internal Button reloadButton;
    }
}
