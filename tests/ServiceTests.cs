using System.Linq;
using Xunit;

namespace Dorveren.LN.Transfer.Tests
{
    public class ServiceTests
    {
        private const string PRINTER_ONLY = "<itemRetriever><lnConnection><baseURL>http://127.0.0.1:9/</baseURL></lnConnection></itemRetriever><printer path='\\\\tmp\\lnt-none\\queue' />";

        [Fact]
        public void StartRunsAnAgentPerEnabledConnectionAndStopEndsThem()
        {
            TestSupport.WriteConfig(
                "<connection name='On'>" + PRINTER_ONLY + "</connection>" +
                "<connection name='Off' enabled='false'>" + PRINTER_ONLY + "</connection>");
            TestSupport.ClearLog();
            TestService service = new TestService();

            service.Start();
            service.Stop();

            string[] log = TestSupport.LogLines();
            Assert.Contains(log, l => l.StartsWith("Version: "));
            Assert.Contains("Starting LNTransferService", log);
            Assert.Contains("[On] Starting ConnectionAgent for connection ID 'On'", log);
            Assert.DoesNotContain(log, l => l.StartsWith("[Off] Starting ConnectionAgent"));
            Assert.Contains("[On] Stopping ConnectionAgent for connection ID 'On'", log);
            Assert.Contains("Stopping LNTransferService", log);
        }
    }
}
