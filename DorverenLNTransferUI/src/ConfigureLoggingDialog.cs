/*
 * Dialog that edits a log configuration in place, writing every control change straight into the
 * LogConfiguration passed in rather than waiting for OK. The constructor loads the current values
 * into the controls. The change handlers then write the level, the size with its unit, the backup
 * count and the file path back into that object.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Dorveren.LN.Transfer.UI
{
    public partial class ConfigureLoggingDialog : Form
    {
        /// <summary>
        /// Shared by every instance, it maps level names to combo box indexes and back.
        /// </summary>
        private static LogLevelMap levelMap = new LogLevelMap();

        private LogConfiguration logConfig;

        public ConfigureLoggingDialog(LogConfiguration logConfiguration)
        {
            this.logConfig = logConfiguration;
            InitializeComponent();
            // Setting the controls here fires their change handlers, so the configuration is
            // written back during loading as well.
            InitializeValues();
        }

        private void InitializeValues()
        {
            this.levelComboBox.SelectedIndex = levelMap.LevelNumber(this.logConfig.Level);
            string maxFileSize = this.logConfig.MaxFileSize;
            // "512KB" checks KB and puts "512" in the box. A size ending in neither KB nor MB
            // leaves the designer defaults untouched.
            if (maxFileSize.EndsWith("KB"))
            {
                this.mbRadioButton.Checked = false;
                this.kbRadioButton.Checked = true;
                this.maxSizeTextBox.Text = maxFileSize.Substring(0, maxFileSize.Length - 2);
            }
            else if (maxFileSize.EndsWith("MB"))
            {
                this.kbRadioButton.Checked = false;
                this.mbRadioButton.Checked = true;
                this.maxSizeTextBox.Text = maxFileSize.Substring(0, maxFileSize.Length - 2);
            }
            // NumericUpDown throws if MaxBackups is outside the control's Minimum to Maximum
            // range.
            this.backupNumberUpDown.Value = this.logConfig.MaxBackups;
            this.fileLocationTextBox.Text = this.logConfig.LogFile;
        }

        private void levelComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.logConfig.Level = levelMap.LevelName(this.levelComboBox.SelectedIndex);
        }

        private void maxSizeTextBox_TextChanged(object sender, EventArgs e)
        {
            UpdateMaxFileSize();
        }

        private void kbRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            UpdateMaxFileSize();
        }

        private void mbRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            UpdateMaxFileSize();
        }

        /// <summary>
        /// Joins the raw text with the chosen unit, so "10" with MB checked stores "10MB"; the text
        /// itself is not checked to be a number.
        /// </summary>
        private void UpdateMaxFileSize()
        {
            this.logConfig.MaxFileSize = this.maxSizeTextBox.Text + (this.kbRadioButton.Checked ? "KB" : "MB");
        }
        private void backupNumberUpDown_ValueChanged(object sender, EventArgs e)
        {
            // The control holds a decimal, so it is cast to int here.
            this.logConfig.MaxBackups = (int) this.backupNumberUpDown.Value;
        }

        private void fileLocationTextBox_TextChanged(object sender, EventArgs e)
        {
            this.logConfig.LogFile = this.fileLocationTextBox.Text;
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            try
            {
                this.openLogFileDialog.FileName = Path.GetFileName(this.logConfig.LogFile);
                this.openLogFileDialog.InitialDirectory = Path.GetDirectoryName(this.logConfig.LogFile);
            }
            catch (ArgumentException)
            {
                // An empty or invalid path leaves the dialog where it was.
            }
            if (this.openLogFileDialog.ShowDialog() == DialogResult.OK)
            {
                this.logConfig.LogFile = this.openLogFileDialog.FileName;
                // Setting the text box also fires its handler, which stores the same path again.
                this.fileLocationTextBox.Text = this.logConfig.LogFile; 
            }
        }
    }
}
