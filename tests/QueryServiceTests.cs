using System;
using System.IO;
using System.Printing;
using System.ServiceModel;
using Xunit;

namespace Dorveren.LN.Transfer.Tests
{
    /// <summary>
    /// The local operations of the QueryService, called over WCF as the snap-in calls them, on
    /// the endpoint of the tests' app.config.
    /// </summary>
    public class QueryServiceTests : IDisposable
    {
        private readonly ServiceHost host;
        private readonly ChannelFactory<IQueryService> factory;
        private readonly IQueryService client;

        public QueryServiceTests()
        {
            host = new ServiceHost(typeof(QueryService));
            host.Open();
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromMinutes(3) };
            factory = new ChannelFactory<IQueryService>(binding, "net.tcp://localhost:8743/QueryService");
            client = factory.CreateChannel();
        }

        public void Dispose()
        {
            factory.Close();
            host.Close();
        }

        [Fact]
        public void LocalFoldersAreCheckedListedCreatedAndFilesDeleted()
        {
            string folder = TestSupport.NewFolder();
            string missing = Path.Combine(folder, "missing");

            Assert.True(client.FileShareOK(folder));
            Assert.False(client.FileShareOK(missing));

            FolderStatus status = client.CheckFolder(folder);
            Assert.True(status.Exists && status.IsWritable);
            status = client.CheckFolder(missing);
            Assert.False(status.Exists || status.IsWritable);

            Assert.True(client.CreateFolder(Path.Combine(folder, "sub")));
            Assert.Equal(new[] { "sub" }, client.ListFolders(folder).ToArray());

            string file = Path.Combine(folder, "a.txt");
            File.WriteAllText(file, "a");
            Assert.True(client.DeleteFile(file));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ExecuteCommandReportsTheExitCodeWithTheFileInItsArguments()
        {
            string folder = TestSupport.NewFolder();
            string script = Path.Combine(folder, "command.sh");
            File.WriteAllText(script, "echo ran > \"$1\"; exit 3");
            string file = Path.Combine(folder, "my item.txt");

            CommandStatus status = client.ExecuteCommand("conn", "/bin/sh", script + " $file", file, 1);

            Assert.Equal(3, status.ExitCode);
            Assert.False(status.TimeoutOccurred || status.ErrorOccurred);
            Assert.Equal("ran", File.ReadAllText(file).Trim());
        }

        [Fact]
        public void ExecuteCommandKillsTheProcessTreeAfterTheTimeout()
        {
            string folder = TestSupport.NewFolder();
            string pidFile = Path.Combine(folder, "child.pid");

            // The command starts a child and waits for it; the timeout is one minute.
            CommandStatus status = client.ExecuteCommand("conn", "/bin/sh", "-c \"sleep 300 & echo $! > $file; wait\"", pidFile, 1);

            Assert.True(status.TimeoutOccurred);
            // Killed: gone, or a zombie that nobody has reaped yet.
            string stat = "/proc/" + File.ReadAllText(pidFile).Trim() + "/stat";
            Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "));
        }

        [Fact]
        public void PrinterStatusComesFromTheQueue()
        {
            string folder = TestSupport.NewFolder();
            string queue = @"\" + folder.Replace('/', '\\');

            Assert.Equal(PrintQueueStatus.None, client.GetPrinterStatus(queue));
            Assert.Equal(PrintQueueStatus.NotAvailable, client.GetPrinterStatus(queue + @"\missing"));
        }
    }
}
