/*
 * Opens the snap-in in a SnapInWindow on the config file of the tests' bin folder. It checks both
 * what the console shows and what is written back to that file. Each test writes the config first,
 * because the window reads it when it is created. Changes made through nodes, forms and actions
 * are read back from disk with SavedConfig after a Save, a Revert or a Close. Tests that start the
 * service through the status form stop it again through the same form.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Dorveren.LN.Transfer.UI;
using Microsoft.ManagementConsole;
using Xunit;

namespace Dorveren.LN.Transfer.Tests
{
    /// <summary>
    /// The snap-in in the MMC stand-in, on the config file of the tests' bin folder, which the
    /// service beside it reads.
    /// </summary>
    public class SnapInTests
    {
        /// <summary>
        /// Connection body shared by the tests: Basic authentication, a user name, an already
        /// encrypted password value, a base URL and an environment. The form test reads these
        /// values back.
        /// </summary>
        private const string LN = "<itemRetriever type='Dorveren.LN.Transfer.LN.LNPrintItemRetriever'><lnConnection><authenticationType>Basic</authenticationType>" +
            "<username>lnuser</username><password>04E8B48DDE2C9CDD970A56843AE32CBC</password><baseURL>http://localhost:9/</baseURL><environment>test</environment></lnConnection></itemRetriever>";

        private static string ConfigFile
        {
            // The same file that TestSupport.WriteConfig fills and that the service reads.
            get { return Path.Combine(TestSupport.BinFolder, "config", "LNTransferConfig.xml"); }
        }

        private static XmlDocument SavedConfig()
        {
            // Loads the file anew on each call, so every assertion sees what the snap-in last
            // wrote to disk.
            XmlDocument doc = new XmlDocument();
            doc.Load(ConfigFile);
            return doc;
        }

        [Fact]
        public void OpenShowsTheConnectionsOfTheConfigAndTheServiceStatus()
        {
            TestSupport.WriteConfig("<connection name='A' pollingInterval='60'>" + LN + "<printer path='\\\\srv\\laser' /><fileShare path='/tmp/share' />" +
                "<downloadFolder name='In' enabled='true'><source>in</source><target>/tmp/in</target></downloadFolder>" +
                "<uploadFolder name='Out' enabled='false'><source>/tmp/out</source><target>out</target></uploadFolder></connection>" +
                "<connection name='B' enabled='false'>" + LN + "</connection>");
            using (SnapInWindow console = new SnapInWindow())
            {
                // Connections show as '(enabled)' or '(disabled)' in file order; 'A' has no
                // enabled attribute and counts as enabled.
                Assert.Equal(new[] { "A (enabled)", "B (disabled)" }, console.SnapIn.RootNode.Children.Select(c => c.DisplayName).ToArray());
                ScopeNode a = console.Node("A");
                // A folder node names itself before it has a parent, so it shows as disabled until
                // its connection updates it (TransferFolderNode).
                Assert.Equal(new[] { "\\\\srv\\laser (enabled)", "/tmp/share (enabled)", "In (disabled)", "Out (disabled)" }, a.Children.Select(c => c.DisplayName).ToArray());
                // Each kind of child has its own image: printer 2, file share 5, download folder
                // 6, upload folder 7.
                Assert.Equal(new[] { 2, 5, 6, 7 }, a.Children.Select(c => c.ImageIndex).ToArray());

                Control status = console.Select(console.SnapIn.RootNode);
                Assert.Equal("Dorveren LN Transfer Service", SnapInWindow.Find<TextBox>(status, "serviceNameTextBox").Text);
                Assert.Equal("Stopped", SnapInWindow.Find<TextBox>(status, "serviceStatusTextBox").Text);
                Assert.EndsWith("LNTransferService.log", SnapInWindow.Find<TextBox>(status, "logfileTextBox").Text);
                Button start = SnapInWindow.Controls<Button>(status).Single(b => b.Text == "Start");
                Button stop = SnapInWindow.Controls<Button>(status).Single(b => b.Text == "Stop");
                // The service starts stopped, so only Start is enabled.
                Assert.True(start.Enabled && !stop.Enabled);

                start.PerformClick();
                // Status text and buttons change only after the service answers, so the test polls
                // rather than checking right after the click.
                Assert.True(console.WaitUntil(() => stop.Enabled && !start.Enabled && SnapInWindow.Find<TextBox>(status, "serviceStatusTextBox").Text == "Running", 30));
                stop.PerformClick();
                Assert.True(console.WaitUntil(() => start.Enabled && SnapInWindow.Find<TextBox>(status, "serviceStatusTextBox").Text == "Stopped", 30));
            }
        }

        [Fact]
        public void ConnectionsAreAddedRenamedEnabledDeletedAndSaved()
        {
            // Plain JSON written into the file; opening the snap-in replaces it with an encrypted
            // element.
            const string ionapi = "{\"ti\":\"T_PRD\",\"ci\":\"cid\"}";
            TestSupport.WriteConfig("<connection name='A'>" + LN + "</connection><connection name='Gone'>" + LN + "</connection>" +
                "<connection name='O'><itemRetriever><lnConnection><authenticationType>OAuth2</authenticationType><ionapiJson>" + ionapi + "</ionapiJson></lnConnection></itemRetriever></connection>");
            using (SnapInWindow console = new SnapInWindow())
            {
                // Opening encrypts the plain ionapi content of the file.
                XmlNode oauth = SavedConfig().SelectSingleNode("//connection[@name='O']/itemRetriever/lnConnection");
                Assert.Null(oauth.SelectSingleNode("ionapiJson"));
                // The encrypted ionapiJsonX decrypts back to exactly the JSON written.
                Assert.Equal(ionapi, Adapter4Erp.impl.util.encryption.PasswordEncryption.getDecryptedPasswords(oauth.SelectSingleNode("ionapiJsonX").InnerText));

                bool okWasOffForAnEmptyName = false;
                console.OnDialog(dialog =>
                {
                    // Recorded before the name is typed: OK must be disabled for an empty
                    // connection ID.
                    okWasOffForAnEmptyName = !SnapInWindow.Controls<Button>(dialog).Single(b => b.Text == "OK").Enabled;
                    SnapInWindow.Find<TextBox>(dialog, "ConnectionIDTextBox").Text = "New";
                    return SnapInWindow.Click(dialog, "OK");
                });
                console.Select(console.SnapIn.RootNode);
                console.Action("Add connection");
                Assert.True(okWasOffForAnEmptyName);

                console.Window.Rename(console.Node("A"), "Renamed");
                Control form = console.Select(console.Node("New"));
                SnapInWindow.Find<CheckBox>(form, "enabledCheckBox").Checked = true;
                console.Select(console.Node("Gone"));
                console.Action("Delete");
                // Adding, renaming, enabling and deleting mark the snap-in modified until it is
                // saved.
                Assert.True(console.SnapIn.IsModified);
                console.Select(console.SnapIn.RootNode);
                console.Action("Save");

                // 'A' keeps its place under the new name, 'Gone' is removed and 'New' is appended
                // last.
                Assert.Equal(new[] { "Renamed", "O", "New" }, SavedConfig().SelectNodes("//connection").Cast<XmlElement>().Select(c => c.GetAttribute("name")).ToArray());
                // An enabled connection is saved without an enabled attribute, so GetAttribute
                // returns an empty string.
                Assert.Equal("", ((XmlElement)SavedConfig().SelectSingleNode("//connection[@name='New']")).GetAttribute("enabled"));
                Assert.Equal(new[] { "Renamed (enabled)", "O (enabled)", "New (enabled)" }, console.SnapIn.RootNode.Children.Select(c => c.DisplayName).ToArray());

                // Revert reads the file again; closing with changes asks to save them.
                console.Window.Rename(console.Node("New"), "Unsaved");
                // Revert reloads the saved file, dropping the unsaved rename, so 'New' is back.
                console.Action("Revert");
                Assert.Contains("New (enabled)", console.SnapIn.RootNode.Children.Select(c => c.DisplayName));
                console.Window.Rename(console.Node("New"), "Unsaved");
                bool asked = false;
                // Closing with a pending rename asks to save; Yes writes it, so 'Unsaved' appears
                // in the file.
                console.OnDialog(dialog => asked = SnapInWindow.Click(dialog, "Yes"));
                console.Window.Close();
                Assert.True(asked);
                Assert.Contains("Unsaved", SavedConfig().SelectNodes("//connection").Cast<XmlElement>().Select(c => c.GetAttribute("name")));
            }
        }

        [Fact]
        public void SavingAsksToReloadARunningServiceAndRemembersANo()
        {
            TestSupport.WriteConfig("<connection name='A' enabled='false'>" + LN + "</connection>");
            // On a Unix platform the 'C:/...' path is not rooted, so Path.Combine puts it under
            // the bin folder, where the test reads the service log.
            string serviceLog = Path.Combine(TestSupport.BinFolder, "C:/ProgramData/Dorveren/LN Transfer/LNTransferService.log");
            using (SnapInWindow console = new SnapInWindow())
            {
                Control status = console.Select(console.SnapIn.RootNode);
                SnapInWindow.Controls<Button>(status).Single(b => b.Text == "Start").PerformClick();
                try
                {
                    Assert.True(console.WaitUntil(() => SnapInWindow.Find<TextBox>(status, "serviceStatusTextBox").Text == "Running", 30));
                    // Reloads logged so far; only a count above this shows that the Save below
                    // caused a reload.
                    int reloads = File.ReadAllLines(serviceLog).Count(l => l.Contains("Reloading settings of LNTransferService"));

                    console.OnDialog(dialog => SnapInWindow.Click(dialog, "Yes"));
                    console.Action("Save");
                    Assert.True(console.WaitUntil(() => File.ReadAllLines(serviceLog).Count(l => l.Contains("Reloading settings of LNTransferService")) > reloads));

                    console.OnDialog(dialog => SnapInWindow.Click(dialog, "No"));
                    console.Action("Save");
                    // Answering No does not reload; instead needRestart='true' is saved on the
                    // root element.
                    Assert.Equal("true", SavedConfig().DocumentElement.GetAttribute("needRestart"));
                }
                finally
                {
                    SnapInWindow.Controls<Button>(status).Single(b => b.Text == "Stop").PerformClick();
                }
            }
        }

        [Fact]
        public void RevertDropsAnAddedConnectionOfAnExistingNameAndClosingAsksToSaveAnAddedOne()
        {
            TestSupport.WriteConfig("<connection name='A'>" + LN + "</connection>");
            using (SnapInWindow console = new SnapInWindow())
            {
                console.Select(console.SnapIn.RootNode);
                // Adding 'A' repeats an existing name, and Revert drops it again; 'B' is new and
                // is kept until Close saves it.
                foreach (string name in new[] { "A", "B" })
                {
                    console.OnDialog(dialog =>
                    {
                        SnapInWindow.Find<TextBox>(dialog, "ConnectionIDTextBox").Text = name;
                        return SnapInWindow.Click(dialog, "OK");
                    });
                    console.Action("Add connection");
                    if (name == "A")
                    {
                        console.Action("Revert");
                        Assert.Equal(new[] { "A (enabled)" }, console.SnapIn.RootNode.Children.Select(c => c.DisplayName).ToArray());
                    }
                }

                bool asked = false;
                console.OnDialog(dialog => asked = SnapInWindow.Click(dialog, "Yes"));
                console.Window.Close();
                Assert.True(asked);
                Assert.Equal(new[] { "A", "B" }, SavedConfig().SelectNodes("//connection").Cast<XmlElement>().Select(c => c.GetAttribute("name")).ToArray());
            }
        }

        [Fact]
        public void ConfigureLoggingWritesTheLog4netConfig()
        {
            string config = Path.Combine(TestSupport.BinFolder, "config", "log4net.config");
            // The dialog overwrites log4net.config, so its text is kept here and written back in
            // finally.
            string original = File.ReadAllText(config);
            try
            {
                using (SnapInWindow console = new SnapInWindow())
                {
                    Control status = console.Select(console.SnapIn.RootNode);
                    console.OnDialog(dialog =>
                    {
                        SnapInWindow.Find<ComboBox>(dialog, "levelComboBox").SelectedItem = "DEBUG";
                        SnapInWindow.Find<TextBox>(dialog, "maxSizeTextBox").Text = "5";
                        SnapInWindow.Find<RadioButton>(dialog, "mbRadioButton").Checked = true;
                        SnapInWindow.Find<NumericUpDown>(dialog, "backupNumberUpDown").Value = 3;
                        SnapInWindow.Find<TextBox>(dialog, "fileLocationTextBox").Text = "/tmp/lnt-test.log";
                        return SnapInWindow.Click(dialog, "OK");
                    });
                    SnapInWindow.Controls<Button>(status).Single(b => b.Text == "Configure logging...").PerformClick();

                    XmlDocument log4net = new XmlDocument();
                    log4net.Load(config);
                    Assert.Equal("DEBUG", ((XmlElement)log4net.SelectSingleNode("//root/level")).GetAttribute("value"));
                    // A size of 5 with the MB option is stored as '5MB'.
                    Assert.Equal("5MB", ((XmlElement)log4net.SelectSingleNode("//appender[@name='RollingFile']/maximumFileSize")).GetAttribute("value"));
                    Assert.Equal("3", ((XmlElement)log4net.SelectSingleNode("//appender[@name='RollingFile']/maxSizeRollBackups")).GetAttribute("value"));
                    Assert.Equal("/tmp/lnt-test.log", ((XmlElement)log4net.SelectSingleNode("//appender[@name='RollingFile']/file")).GetAttribute("value"));
                    // The status form shows the new log location at once.
                    Assert.Equal("/tmp/lnt-test.log", SnapInWindow.Find<TextBox>(status, "logfileTextBox").Text);
                }
            }
            finally
            {
                File.WriteAllText(config, original);
            }
        }

        [Fact]
        public void TheConnectionFormLoadsTheNodeAndSavesItBack()
        {
            TestSupport.WriteConfig("<connection name='A' pollingInterval='120' pollingIntervalS3='9'>" + LN + "</connection>");
            using (SnapInWindow console = new SnapInWindow())
            {
                Control form = console.Select(console.Node("A"));
                Assert.Equal("http://localhost:9/", SnapInWindow.Find<TextBox>(form, "baseURLTextBox").Text);
                Assert.Equal("lnuser", SnapInWindow.Find<TextBox>(form, "usernameTextBox").Text);
                // pollingInterval is shown as is; pollingIntervalS3 is present in the file but not
                // checked.
                Assert.Equal(120, SnapInWindow.Find<NumericUpDown>(form, "pollingIntervalUpDown").Value);

                SnapInWindow.Find<TextBox>(form, "baseURLTextBox").Text = "http://lnhost:8312/";
                SnapInWindow.Find<TextBox>(form, "environmentTextBox").Text = "prod";
                SnapInWindow.Find<TextBox>(form, "usernameTextBox").Text = "other";
                SnapInWindow.Find<TextBox>(form, "passwordTextBox").Text = "pw2";
                SnapInWindow.Find<NumericUpDown>(form, "pollingIntervalUpDown").Value = 400;
                SnapInWindow.Find<CheckBox>(form, "keepOpenCheckBox").Checked = false;
                SnapInWindow.Find<CheckBox>(form, "allPrintersCheckBox").Checked = true;
                // The form's own Save button writes the file at once, with no separate Save
                // action.
                SnapInWindow.Controls<Button>(form).Single(b => b.Text == "Save").PerformClick();

                XmlElement saved = (XmlElement)SavedConfig().SelectSingleNode("//connection[@name='A']");
                Assert.Equal("http://lnhost:8312/", saved.SelectSingleNode(".//baseURL").InnerText);
                Assert.Equal("prod", saved.SelectSingleNode(".//environment").InnerText);
                Assert.Equal("other", saved.SelectSingleNode(".//username").InnerText);
                // The password is stored encrypted and decrypts to the value typed.
                Assert.Equal("pw2", Adapter4Erp.impl.util.encryption.PasswordEncryption.getDecryptedPasswords(saved.SelectSingleNode(".//password").InnerText));
                Assert.Equal("true", saved.GetAttribute("allPrinters"));
                Assert.Equal("400", saved.GetAttribute("pollingInterval"));
                // An unchecked keepOpen leaves the attribute out, so GetAttribute returns an empty
                // string.
                Assert.Equal("", saved.GetAttribute("keepOpen"));
            }
        }

        [Fact]
        public void TestingAConnectionWhileTheServiceIsStoppedSaysSo()
        {
            TestSupport.WriteConfig("<connection name='A'>" + LN + "</connection>");
            using (SnapInWindow console = new SnapInWindow())
            {
                Control form = console.Select(console.Node("A"));
                string caption = null;
                console.OnDialog(box => { caption = box.Text; return SnapInWindow.Click(box, "OK"); });
                SnapInWindow.Find<Button>(form, "testButton").PerformClick();

                // With the service stopped, the test click only shows a box captioned 'Service not
                // running'.
                Assert.Equal("Service not running", caption);
            }
        }
    }
}
