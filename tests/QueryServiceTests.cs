using System;
using System.IO;
using System.Linq;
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
            // The three minute send timeout outlasts the one-minute command timeout in the process
            // tree test; WCF's default of one minute would give up first.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromMinutes(3) };
            factory = new ChannelFactory<IQueryService>(binding, "net.tcp://localhost:8743/QueryService");
            client = factory.CreateChannel();
        }

        public void Dispose()
        {
            // The client factory closes before the host, while the service still listens for its
            // channels to close.
            factory.Close();
            host.Close();
        }

        [Fact]
        public void LocalFoldersAreCheckedListedCreatedAndFilesDeleted()
        {
            string folder = TestSupport.NewFolder();
            string missing = Path.Combine(folder, "missing");

            Assert.True(client.FileShareOK(folder));
            // A folder that does not exist is not an OK share.
            Assert.False(client.FileShareOK(missing));

            FolderStatus status = client.CheckFolder(folder);
            Assert.True(status.Exists && status.IsWritable);
            status = client.CheckFolder(missing);
            // A missing folder is neither existing nor writable.
            Assert.False(status.Exists || status.IsWritable);

            Assert.True(client.CreateFolder(Path.Combine(folder, "sub")));
            // Only the folder just created exists in the new folder, so the list is exactly "sub".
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

            // $file in the arguments is replaced by the file's path, which contains a space; the
            // script writes to "$1", so "ran" in that file shows the path came through as one
            // argument. The last argument is the timeout in minutes.
            CommandStatus status = client.ExecuteCommand("conn", "/bin/sh", script + " $file", file, 1);

            Assert.Equal(3, status.ExitCode);
            // A non-zero exit code is only reported: it sets neither the timeout nor the error
            // flag.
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
            // The process state follows the closing parenthesis of the command name in
            // /proc/<pid>/stat, so ") Z " means the child is a zombie.
            Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "));
        }

        [Fact]
        public void PrinterStatusComesFromTheQueue()
        {
            string folder = TestSupport.NewFolder();
            // The queue path is built as in PrintTests: "/tmp/abc" becomes "\\tmp\abc".
            string queue = @"\" + folder.Replace('/', '\\');

            Assert.Equal(PrintQueueStatus.None, client.GetPrinterStatus(queue));
            // A subfolder that does not exist gives NotAvailable.
            Assert.Equal(PrintQueueStatus.NotAvailable, client.GetPrinterStatus(queue + @"\missing"));
        }

        [Fact]
        public void TestConnectionGivesTheErrorOfEachFailure()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                // A null answer means the connection works; every failure below returns its error
                // text instead.
                Assert.Null(client.TestConnection(ln.ConnectionData()));
                Assert.StartsWith("Unauthorized", client.TestConnection(ln.ConnectionData(Adapter4Erp.impl.util.encryption.PasswordEncryption.getEncryptionPassword("wrong"))));
                Assert.Contains("Unknown environment 'prod'", client.TestConnection(ln.ConnectionData(environment: "prod")));
                LNConnectionData nothingListens = ln.ConnectionData();
                nothingListens.BaseURL = "http://localhost:9/";
                // Nothing answers at this address, so only a non-null error is required, whatever
                // its wording.
                Assert.NotNull(client.TestConnection(nothingListens));
            }
        }

        [Fact]
        public void TestConnectionWithOAuth2GetsATokenFromTheIonapiTokenEndpoint()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                // %CS% stands in the JSON for the client secret, so the same text can be tried
                // with the right secret and then with a wrong one.
                string ionapi = "{\"ti\":\"T_PRD\",\"ci\":\"cid\",\"cs\":\"%CS%\",\"pu\":\"" + ln.Url + "T_PRD/as/\",\"ot\":\"token.oauth2\",\"saak\":\"lnuser\",\"sask\":\"secret\",\"iu\":\"" + ln.Url + "\"}";
                LNConnectionData data = new LNConnectionData("OAuth2", null, "test", null, null, null, ionapi.Replace("%CS%", "csecret"), "Q", 60, 5, "");

                Assert.Null(client.TestConnection(data));
                // One second is enough, as the token request was made and logged during the call
                // above.
                Assert.True(ln.WaitFor("POST token.oauth2  -> 200", 1));
                data.IonapiJson = ionapi.Replace("%CS%", "wrong");
                Assert.NotNull(client.TestConnection(data));
            }
        }

        [Fact]
        public void AvailablePrintersAreThePrintersOfLN()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                // Each line of printers.txt is a printer path, optionally followed by a
                // description; only the paths come back.
                File.WriteAllText(Path.Combine(ln.Data, "printers.txt"), "\\\\printsrv\\laser1 Laser\n\\\\printsrv\\laser2\n");

                Assert.Equal(new[] { "\\\\printsrv\\laser1", "\\\\printsrv\\laser2" }, client.GetAvailablePrinters(ln.ConnectionData()).ToArray());
            }
        }

        [Fact]
        public void RemoteFoldersAreListedCreatedAndChecked()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                File.WriteAllText(ln.AppData("invoices/out/a.pdf"), "a");

                Assert.True(client.CreateRemoteFolder(ln.ConnectionData(), "invoices/done"));
                // The folder list is sorted first, as its order is not relied on.
                Assert.Equal(new[] { "done", "out" }, client.ListRemoteFolders(ln.ConnectionData(), "invoices").OrderBy(f => f).ToArray());
                FolderStatus status = client.CheckRemoteFolder(ln.ConnectionData(), "invoices/done");
                Assert.True(status.Exists && status.IsWritable);
                status = client.CheckRemoteFolder(ln.ConnectionData(), "invoices/missing");
                // A missing remote folder is known not to exist, as opposed to unknown.
                Assert.False(status.Exists || status.IsUnknown);
            }
        }

        [Fact]
        public void CheckRemoteFolderReportsAMissingFileTransferLibrary()
        {
            using (LNServerStandIn ln = new LNServerStandIn("--no-file-transfer"))
            {
                FolderStatus status = client.CheckRemoteFolder(ln.ConnectionData(), "invoices");

                Assert.True(status.LibraryUnavailable && status.IsUnknown);
            }
        }

        [Fact]
        public void UploadPrintersHandsBackWhatTheActiveDirectorySearchGives()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                // Mono cannot reach the Active Directory forest, so nothing reaches LN and the
                // message tells why.
                string message = "unchanged";
                client.UploadPrinters(ln.ConnectionData(), ref message);

                Assert.Contains("not implemented", message);
                Assert.DoesNotContain(ln.Lines, l => l.Contains("uploadPrinters"));
            }
        }
    }
}
