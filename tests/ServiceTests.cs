/*
 * Drives the service through a TestService instance and through a ServiceController, then checks
 * the log lines it writes. Each test first writes the configuration with TestSupport.WriteConfig
 * and clears the log, so the assertions see only lines from that run. The order is always start,
 * then an optional reload, then stop. The stop sits in a finally block, so agents are ended even
 * when a reload throws.
 */
extern alias scm;
using System.Linq;
using Xunit;
using ServiceController = scm::System.ServiceProcess.ServiceController;
using ServiceControllerStatus = scm::System.ServiceProcess.ServiceControllerStatus;

namespace Dorveren.LN.Transfer.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Connection body that lets an agent start: an item retriever with a base URL and one
        /// printer queue path. Each test that builds several connections reuses it.
        /// </summary>
        private const string PRINTER_ONLY = "<itemRetriever><lnConnection><baseURL>http://127.0.0.1:9/</baseURL></lnConnection></itemRetriever><printer path='\\\\tmp\\lnt-none\\queue' />";

        [Fact]
        public void StartRunsAnAgentPerEnabledConnectionAndStopEndsThem()
        {
            // 'Off' carries enabled='false', so the log must show start and stop lines for 'On'
            // only.
            TestSupport.WriteConfig(
                "<connection name='On'>" + PRINTER_ONLY + "</connection>" +
                "<connection name='Off' enabled='false'>" + PRINTER_ONLY + "</connection>");
            TestSupport.ClearLog();
            TestService service = new TestService();

            service.Start();
            service.Stop();

            string[] log = TestSupport.LogLines();
            // The version line comes before anything connection-specific, and no exact text is
            // known, so only its prefix is checked.
            Assert.Contains(log, l => l.StartsWith("Version: "));
            Assert.Contains("Starting LNTransferService", log);
            Assert.Contains("[On] Starting ConnectionAgent for connection ID 'On'", log);
            Assert.DoesNotContain(log, l => l.StartsWith("[Off] Starting ConnectionAgent"));
            Assert.Contains("[On] Stopping ConnectionAgent for connection ID 'On'", log);
            Assert.Contains("Stopping LNTransferService", log);
        }

        [Fact]
        public void ReloadStartsAnAgentForAConnectionEnabledMeanwhile()
        {
            TestSupport.WriteConfig("<connection name='Early'>" + PRINTER_ONLY + "</connection><connection name='Late' enabled='false'>" + PRINTER_ONLY + "</connection>");
            TestSupport.ClearLog();
            TestService service = new TestService();
            service.Start();
            try
            {
                TestSupport.WriteConfig("<connection name='Early'>" + PRINTER_ONLY + "</connection><connection name='Late'>" + PRINTER_ONLY + "</connection>");
                // The reload command runs on another task and is awaited; Wait rethrows any
                // failure of the command as an AggregateException.
                System.Threading.Tasks.Task.Run(() => service.Command(LNTransferService.RELOAD_COMMAND)).Wait();
            }
            finally
            {
                service.Stop();
            }

            string[] log = TestSupport.LogLines();
            Assert.Contains("Reloading settings of LNTransferService", log);
            // 'Early' starts twice, once on Start and once on the reload, so a reload restarts
            // every enabled agent; 'Late' starts only on the reload.
            Assert.Equal(2, log.Count(l => l == "[Early] Starting ConnectionAgent for connection ID 'Early'"));
            Assert.Single(log, l => l == "[Late] Starting ConnectionAgent for connection ID 'Late'");
        }

        [Fact]
        public void AReloadOfAMalformedFileKeepsTheSettingsItHad()
        {
            TestSupport.WriteConfig("<connection name='Kept'>" + PRINTER_ONLY + "</connection>");
            TestSupport.ClearLog();
            TestService service = new TestService();
            service.Start();
            try
            {
                // Overwrites the config with truncated XML so that parsing fails on the reload.
                System.IO.File.WriteAllText(System.IO.Path.Combine(TestSupport.BinFolder, "config", "LNTransferConfig.xml"), "<cloudPrinting><connection");
                System.Threading.Tasks.Task.Run(() => service.Command(LNTransferService.RELOAD_COMMAND)).Wait();
            }
            finally
            {
                service.Stop();
            }

            string[] log = TestSupport.LogLines();
            Assert.Contains(log, l => l.StartsWith("Loading the configuration file failed"));
            // Two starts of 'Kept' show that the reload still restarted the agent with the
            // settings loaded before, after logging the failure.
            Assert.Equal(2, log.Count(l => l == "[Kept] Starting ConnectionAgent for connection ID 'Kept'"));
        }

        [Fact]
        public void TheServiceControllerStartsAndStopsTheServiceThroughItsHost()
        {
            TestSupport.WriteConfig("");
            // The service must already be registered under this name and be stopped, as the first
            // assertion requires.
            using (ServiceController controller = new ServiceController("DorverenLNTransfer"))
            {
                Assert.Equal(ServiceControllerStatus.Stopped, controller.Status);
                Assert.Equal("Dorveren LN Transfer Service", controller.DisplayName);

                controller.Start();
                // Start returns before the service is running, so the status is refreshed and
                // polled until Running or until WaitUntil gives up at 30.
                Assert.True(TestSupport.WaitUntil(() => { controller.Refresh(); return controller.Status == ServiceControllerStatus.Running; }, 30));
                controller.ExecuteCommand(LNTransferService.RELOAD_COMMAND);
                controller.Stop();

                Assert.Equal(ServiceControllerStatus.Stopped, controller.Status);
                // A stopped service accepts no custom commands, so ExecuteCommand throws
                // InvalidOperationException.
                Assert.Throws<System.InvalidOperationException>(() => controller.ExecuteCommand(LNTransferService.RELOAD_COMMAND));
            }
        }
    }
}
