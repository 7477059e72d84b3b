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
        private const string LN = "<itemRetriever type='Dorveren.LN.Transfer.LN.LNPrintItemRetriever'><lnConnection><authenticationType>Basic</authenticationType>" +
            "<username>lnuser</username><password>04E8B48DDE2C9CDD970A56843AE32CBC</password><baseURL>http://localhost:9/</baseURL><environment>test</environment></lnConnection></itemRetriever>";

        private static string ConfigFile
        {
            get { return Path.Combine(TestSupport.BinFolder, "config", "LNTransferConfig.xml"); }
        }

        private static XmlDocument SavedConfig()
        {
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
                Assert.Equal(new[] { "A (enabled)", "B (disabled)" }, console.SnapIn.RootNode.Children.Select(c => c.DisplayName).ToArray());
                ScopeNode a = console.Node("A");
                // A folder node names itself before it has a parent, so it shows as disabled until
                // its connection updates it (TransferFolderNode).
                Assert.Equal(new[] { "\\\\srv\\laser (enabled)", "/tmp/share (enabled)", "In (disabled)", "Out (disabled)" }, a.Children.Select(c => c.DisplayName).ToArray());
                Assert.Equal(new[] { 2, 5, 6, 7 }, a.Children.Select(c => c.ImageIndex).ToArray());

                Control status = console.Select(console.SnapIn.RootNode);
                Assert.Equal("Dorveren LN Transfer Service", SnapInWindow.Find<TextBox>(status, "serviceNameTextBox").Text);
                Assert.Equal("Stopped", SnapInWindow.Find<TextBox>(status, "serviceStatusTextBox").Text);
                Assert.EndsWith("LNTransferService.log", SnapInWindow.Find<TextBox>(status, "logfileTextBox").Text);
                Button start = SnapInWindow.Controls<Button>(status).Single(b => b.Text == "Start");
                Button stop = SnapInWindow.Controls<Button>(status).Single(b => b.Text == "Stop");
                Assert.True(start.Enabled && !stop.Enabled);

                start.PerformClick();
                Assert.True(console.WaitUntil(() => stop.Enabled && !start.Enabled && SnapInWindow.Find<TextBox>(status, "serviceStatusTextBox").Text == "Running", 30));
                stop.PerformClick();
                Assert.True(console.WaitUntil(() => start.Enabled && SnapInWindow.Find<TextBox>(status, "serviceStatusTextBox").Text == "Stopped", 30));
            }
        }
    }
}
