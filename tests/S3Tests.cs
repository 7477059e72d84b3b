using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Xunit;

namespace Dorveren.LN.Transfer.Tests
{
    /// <summary>
    /// moto's S3 server on a loopback port, named to the service (and the LN stand-ins started
    /// after it) by AWS_ENDPOINT_URL_S3.
    /// </summary>
    public class MotoServer : IDisposable
    {
        private readonly Process process;

        public AmazonS3Client Client { get; private set; }

        public MotoServer()
        {
            const string url = "http://127.0.0.1:5077";
            process = Process.Start(new ProcessStartInfo("python3", "-m moto.server -H 127.0.0.1 -p 5077") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", url);
            Client = new AmazonS3Client(new BasicAWSCredentials("test", "test"), RegionEndpoint.USEast1);
            // moto needs time to start; ListBuckets is retried until it succeeds, for at most 30
            // seconds.
            Assert.True(TestSupport.WaitUntil(() => { try { Client.ListBuckets(); return true; } catch { return false; } }, 30));
        }

        public string[] Keys(string bucket)
        {
            // Only one ListObjectsV2 call is made, so at most one page of keys comes back, which
            // is enough for these tests' few objects.
            return Client.ListObjectsV2(new ListObjectsV2Request { BucketName = bucket }).S3Objects.Select(o => o.Key).ToArray();
        }

        public string Read(string bucket, string key)
        {
            using (GetObjectResponse response = Client.GetObject(bucket, key))
                return new StreamReader(response.ResponseStream).ReadToEnd();
        }

        public void Dispose()
        {
            // Only Kill is called here; the process is not waited for.
            process.Kill();
        }
    }

    public class S3Tests : IClassFixture<MotoServer>
    {
        private readonly MotoServer s3;

        public S3Tests(MotoServer s3)
        {
            this.s3 = s3;
        }

        /// <summary>
        /// An LN stand-in whose buckets are its own.
        /// </summary>
        private static LNServerStandIn CloudLN(string options = "")
        {
            // The first 8 hex digits of a new GUID, e.g. "1a2b3c4d", give bucket names
            // "temp-1a2b3c4d" and "appdata-1a2b3c4d".
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            return new LNServerStandIn("--s3 --temp-bucket temp-" + id + " --appdata-bucket appdata-" + id + " " + options);
        }

        private static string Bucket(LNServerStandIn ln, string kind)
        {
            string[] words = ln.Arguments.Split(' ');
            // Returns the word after "--<kind>-bucket"; with Arguments "--s3 --temp-bucket
            // temp-1a2b3c4d ...", Bucket(ln, "temp") gives "temp-1a2b3c4d". If the flag is absent,
            // IndexOf gives -1 and the first word is returned.
            return words[Array.IndexOf(words, "--" + kind + "-bucket") + 1];
        }

        [Fact]
        public void LNFoldersGoThroughTheTempBucket()
        {
            using (LNServerStandIn ln = CloudLN())
            {
                string target = TestSupport.NewFolder();
                string source = TestSupport.NewFolder();
                File.WriteAllText(ln.AppData("in/a.pdf"), "a");
                // Random(1) always gives the same 6 MiB, large enough that the upload log must
                // show a second part.
                byte[] big = new byte[6 * 1024 * 1024];
                new Random(1).NextBytes(big);
                File.WriteAllBytes(Path.Combine(source, "big.bin"), big);

                TestSupport.RunService(ln.Connection("Cloud", "pollingInterval='5'",
                    "<downloadFolder name='D' archive='true'><source>in</source><target>" + target + "</target><archive>done</archive></downloadFolder>" +
                    "<uploadFolder name='U'><source>" + source + "</source><target>out</target></uploadFolder>"),
                    () => File.Exists(ln.AppData("out/big.bin")) && File.Exists(Path.Combine(target, "a.pdf")) && !File.Exists(ln.AppData("in/a.pdf")), 40);

                Assert.Equal(big, File.ReadAllBytes(ln.AppData("out/big.bin")));
                Assert.Contains(TestSupport.LogLines(), l => l.Contains("Starting upload of part 2 for file"));
                // The archive folder "done" ends up as a key under tenant/appdata/ in the appdata
                // bucket.
                Assert.Equal("a", s3.Read(Bucket(ln, "appdata"), "tenant/appdata/done/a.pdf"));
                Assert.Contains(ln.Lines, l => l.Contains("function=copyAppDataFileToS3 -> 200"));
                // Keys ending in "/" are folder markers; no file may be left in the temp bucket
                // once the transfers are over.
                Assert.Empty(s3.Keys(Bucket(ln, "temp")).Where(k => !k.EndsWith("/")));
            }
        }

        [Fact]
        public void NeverS3KeepsTheTransfersInTheLNTempArea()
        {
            using (LNServerStandIn ln = CloudLN())
            {
                string target = TestSupport.NewFolder();
                File.WriteAllText(ln.AppData("in/a.pdf"), "a");

                TestSupport.RunService(ln.Connection("Never", "pollingInterval='5'", "<downloadFolder name='D'><source>in</source><target>" + target + "</target></downloadFolder>"),
                    () => File.Exists(Path.Combine(target, "a.pdf")) && !File.Exists(ln.AppData("in/a.pdf")), 40, "neverS3='true'");

                Assert.Contains(ln.Lines, l => l.Contains("function=copyAppDataFileToDownload -> 200"));
                Assert.DoesNotContain(ln.Lines, l => l.Contains("function=copyAppDataFileToS3"));
            }
        }

        [Fact]
        public void S3StorageFoldersTransferWithTheAppDataBucket()
        {
            using (LNServerStandIn ln = CloudLN())
            {
                string appData = Bucket(ln, "appdata");
                string target = TestSupport.NewFolder();
                string source = TestSupport.NewFolder();
                // The file is put straight into the appdata bucket, under the key prefix LN's
                // appdata folders map to.
                s3.Client.PutObject(new PutObjectRequest { BucketName = appData, Key = "tenant/appdata/s3in/x.txt", ContentBody = "x" });
                File.WriteAllText(Path.Combine(source, "y.txt"), "y");

                TestSupport.RunService(ln.Connection("Storage", "pollingInterval='5'",
                    "<downloadFolder name='D' storage='S3' archive='true'><source>s3in</source><target>" + target + "</target><archive>s3done</archive></downloadFolder>" +
                    "<uploadFolder name='U' storage='S3'><source>" + source + "</source><target>s3out</target></uploadFolder>"),
                    () => File.Exists(Path.Combine(target, "x.txt")) && !File.Exists(Path.Combine(source, "y.txt")) && !s3.Keys(appData).Contains("tenant/appdata/s3in/x.txt"), 40);

                Assert.Equal("x", s3.Read(appData, "tenant/appdata/s3done/x.txt"));
                // The upload lands under s3out in the appdata bucket, next to the archive folder
                // s3done.
                Assert.Equal("y", s3.Read(appData, "tenant/appdata/s3out/y.txt"));
            }
        }

        [Fact]
        public void FoldersAreCheckedInS3AndATokenCloseToItsEndIsRenewed()
        {
            using (LNServerStandIn ln = CloudLN("--token-minutes 5"))
            {
                QueryService query = new QueryService();
                // The connection gets a name no other test uses.
                LNConnectionData data = ln.ConnectionData(name: "Check-" + Guid.NewGuid().ToString("N"));

                FolderStatus status = query.CheckS3Folder(data, "reports");
                Assert.True(status.Exists && status.IsWritable && status.IsS3Accessible && status.UseS3 == 1);
                // Checking the folder leaves a folder marker key ending in "/" in the appdata
                // bucket.
                Assert.Contains("tenant/appdata/reports/", s3.Keys(Bucket(ln, "appdata")));
                Directory.CreateDirectory(ln.AppData("in"));
                status = query.CheckRemoteFolder(data, "in");
                Assert.True(status.Exists && status.IsS3Accessible);

                // Both checks asked for a token, as each would expire within ten minutes.
                Assert.True(ln.Lines.Count(l => l.Contains("function=getFederationToken")) >= 2);
            }
        }

        [Theory]
        [InlineData("--poll-s3-for-printer")]
        [InlineData("--poll-s3-for-print-item")]
        public void S3PollingPrintsTheItemsOfAPrinter(string mode)
        {
            using (LNServerStandIn ln = CloudLN(mode))
            {
                string queue = TestSupport.NewFolder();
                string printer = "\\" + queue.Replace('/', '\\');
                File.WriteAllText(Path.Combine(ln.Data, "printers.txt"), printer + "\n");
                string item = Path.Combine(ln.Data, "printitems", Path.GetFileName(queue), "a.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(item));
                File.WriteAllText(item, "a");

                // The regular polling interval of an hour cannot come round within the 40 second
                // wait, so only the two second S3 polling can print the item.
                TestSupport.RunService(ln.Connection("Poll", "pollingInterval='3600' pollingIntervalS3='2'", "<printer path='" + printer + "' />"),
                    () => File.Exists(item + ".status") && File.ReadAllText(item + ".status") == "done", 40);

                Assert.Equal("a", File.ReadAllText(Directory.GetFiles(queue).Single()));
                // Only the printer mode asks LN for print item info; the print item mode never
                // calls getPrintItemsInfo.
                Assert.Equal(mode == "--poll-s3-for-printer", ln.Lines.Any(l => l.Contains("function=getPrintItemsInfo")));
            }
        }
    }
}
