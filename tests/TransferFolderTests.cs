/*
 * These tests check folder transfer between local folders and the LN application data served by
 * LNServerStandIn. They cover downloads with filters, archiving and renaming on name clashes, and
 * uploads with local archiving. They also cover later cleanup of LN temp files, filter parsing,
 * closing the connection during long sleeps and the cooldown after a refused login. Most tests
 * build a configuration with ln.Connection and either pass it to TestSupport.RunService with a
 * stop condition, or write it with TestSupport.WriteConfig and start a TestService that they stop
 * in a finally block. Assertions then read files on disk, the service log and the requests the
 * server recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Dorveren.LN.Transfer.LN;
using Xunit;

namespace Dorveren.LN.Transfer.Tests
{
    /// <summary>
    /// Download and upload folders, run by the service against the LN server stand-in.
    /// </summary>
    public class TransferFolderTests
    {
        [Fact]
        public void DownloadFolderFetchesFilesThatPassTheFilterAndArchivesThemInLN()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                string target = TestSupport.NewFolder();
                // The target already holds an a.pdf with other content, so with overwrite='false'
                // the downloaded copy has to take a new name.
                File.WriteAllText(ln.AppData("in/a.pdf"), "new a");
                // The upper-case extension in a subfolder checks that the default filter ignores
                // case and that the sub path is kept.
                File.WriteAllText(ln.AppData("in/sub/b.PDF"), "b");
                File.WriteAllText(ln.AppData("in/c.txt"), "c");
                File.WriteAllText(Path.Combine(target, "a.pdf"), "old a");
                // The run ends only when both PDFs have reached the archive folder 'done', which
                // means both downloads have finished.
                TestSupport.RunService(ln.Connection("Down", "pollingInterval='5'",
                    "<downloadFolder name='D' archive='true' overwrite='false'><source>in</source><target>" + target + "</target><archive>done</archive>" +
                    "<filter enabled='true'>*.pdf</filter></downloadFolder>"),
                    () => File.Exists(ln.AppData("done/sub/b.PDF")) && File.Exists(ln.AppData("done/a.pdf")));

                Assert.Equal("old a", File.ReadAllText(Path.Combine(target, "a.pdf")));
                // With overwrite off, the clashing file gets "(1)" inserted before its extension
                // rather than replacing the existing one.
                Assert.Equal("new a", File.ReadAllText(Path.Combine(target, "a(1).pdf")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.PDF")));
                Assert.False(File.Exists(Path.Combine(target, "c.txt")));
                // A file rejected by the filter is neither downloaded nor archived, so it stays in
                // the LN source folder.
                Assert.True(File.Exists(ln.AppData("in/c.txt")));
                Assert.Contains("[Down] File 'c.txt' does not pass filename filter '*.pdf'", TestSupport.LogLines());
                // Every temp file created in the LN data folder during the transfer must be gone
                // by the end of the run.
                Assert.Empty(Directory.GetFiles(Path.Combine(ln.Data, "temp")));
            }
        }

        [Fact]
        public void AnArchiveBelowTheSourceAndAFolderThatFailedTheSanityCheckAreNotListed()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                string target = TestSupport.NewFolder();
                File.WriteAllText(ln.AppData("in/x/a.pdf"), "a");
                // The archive folder lies inside the source. The stop condition is the log line
                // saying folder 'B' has no files left, so an archived file must not be listed
                // again.
                TestSupport.RunService(ln.Connection("Nested", "pollingInterval='5'",
                    "<downloadFolder name='B' archive='true'><source>in\\x</source><target>" + target + "</target><archive>in\\x\\done</archive></downloadFolder>" +
                    "<downloadFolder name='Gone'><source>missing</source><target>" + target + "</target></downloadFolder>"),
                    () => TestSupport.LogLines().Contains("[Nested] No files available in download folder 'B'"));

                // If done/a.pdf had been picked up again, the target would also hold a second copy
                // or a 'done' entry.
                Assert.Equal(new[] { "a.pdf" }, Directory.GetFileSystemEntries(target).Select(Path.GetFileName).ToArray());
                Assert.True(File.Exists(Path.Combine(ln.Data, "appdata", "in", "x", "done", "a.pdf")));
                // 'Gone' names a source that does not exist, so it is disabled at startup and
                // never polled.
                Assert.Contains("[Nested] Sanity check: Disabling DownloadFolder 'Gone' due to incorrect configuration", TestSupport.LogLines());
                Assert.DoesNotContain("[Nested] Retrieving files in download folder 'Gone'", TestSupport.LogLines());
            }
        }

        [Fact]
        public void ATempFileThatLNCouldNotDeleteIsDeletedOnALaterListing()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                string target = TestSupport.NewFolder();
                // While this file exists in the temp folder, the temp file left by the download is
                // not removed, as the first assertion below shows.
                string lockFile = Path.Combine(ln.Data, "temp", "locked");
                File.WriteAllText(lockFile, "");
                File.WriteAllText(ln.AppData("in/a.pdf"), "a");
                TestSupport.WriteConfig(ln.Connection("Retry", "pollingInterval='5'",
                    "<downloadFolder name='D'><source>in</source><target>" + target + "</target></downloadFolder>"));
                TestService service = new TestService();
                service.Start();
                try
                {
                    Assert.True(TestSupport.WaitUntil(() => !File.Exists(ln.AppData("in/a.pdf"))));
                    Assert.Equal("a", File.ReadAllText(Path.Combine(target, "a.pdf")));
                    // Apart from the lock file, exactly one leftover temp file is expected after
                    // the download.
                    Assert.Single(Directory.GetFiles(Path.Combine(ln.Data, "temp")).Where(f => f != lockFile));

                    File.Delete(lockFile);
                    // After the lock file is removed, a later listing has to clear the leftover
                    // file, so this wait allows a longer bound.
                    Assert.True(TestSupport.WaitUntil(() => Directory.GetFiles(Path.Combine(ln.Data, "temp")).Length == 0, 20));
                }
                finally
                {
                    service.Stop();
                }
            }
        }

        [Fact]
        public void FilenameFiltersOfAFolderMatchPlainOrRegexWithOrWithoutCase()
        {
            // Builds a DownloadFolder from an element that holds only the given filter and returns
            // its parsed FilenameFilter.
            Func<string, Utils.FilenameFilter> folder = filter =>
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<downloadFolder name='D'>" + filter + "</downloadFolder>");
                return new DownloadFolder(doc.DocumentElement).FilenameFilter;
            };

            Utils.FilenameFilter plain = folder("<filter enabled='true'>inv*.pdf</filter>");
            // Plain patterns match only the file name and ignore the directory, are
            // case-insensitive by default, and must match from the first character, so
            // "x-inv-1.pdf" fails.
            Assert.True(plain.Accept("out/INV-1.PDF") && !plain.Accept("out/x-inv-1.pdf"));
            Utils.FilenameFilter plainCase = folder("<filter enabled='true' casesensitive='true'>inv?.pdf</filter>");
            // "?" matches exactly one character, so "inv12.pdf" fails, and casesensitive='true'
            // rejects "INV1.pdf".
            Assert.True(plainCase.Accept("inv1.pdf") && !plainCase.Accept("INV1.pdf") && !plainCase.Accept("inv12.pdf"));
            Utils.FilenameFilter regex = folder("<filter enabled='true' regex='true' casesensitive='true'>^[0-9]+\\.xml$</filter>");
            // The regex is also applied to the bare file name, so the ^ anchor accepts
            // "sub/123.xml".
            Assert.True(regex.Accept("sub/123.xml") && !regex.Accept("123.XML") && !regex.Accept("a123.xml"));
            Utils.FilenameFilter off = folder("<filter enabled='false'>*.pdf</filter>");
            // A disabled filter accepts every name.
            Assert.True(off.Accept("a.txt"));
        }

        [Fact]
        public void UploadFolderSendsFilesToLNAndArchivesThemLocally()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                string source = TestSupport.NewFolder();
                string archive = TestSupport.NewFolder();
                Directory.CreateDirectory(Path.Combine(source, "sub"));
                File.WriteAllText(Path.Combine(source, "o1.xml"), "new o1");
                File.WriteAllText(Path.Combine(source, "sub", "o2.xml"), "o2");
                File.WriteAllText(Path.Combine(source, "run.exe"), "exe");
                File.WriteAllText(Path.Combine(source, ".hidden.xml"), "hidden");
                File.WriteAllText(ln.AppData("orders/o1.xml"), "old o1");
                // Opening the file with FileShare.None keeps it locked for the whole run, so the
                // service cannot take it.
                using (FileStream open = new FileStream(Path.Combine(source, "open.xml"), FileMode.Create, FileAccess.Write, System.IO.FileShare.None))
                {
                    TestSupport.RunService(ln.Connection("Up", "pollingInterval='5'",
                        "<uploadFolder name='U' archive='true' overwrite='false'><source>" + source + "</source><target>orders</target><archive>" + archive + "</archive></uploadFolder>"),
                        () => File.Exists(Path.Combine(archive, "sub", "o2.xml")) && File.Exists(Path.Combine(archive, "o1.xml")));
                }

                // An existing LN file with the same name is kept, and the upload is renamed with
                // "(1)".
                Assert.Equal("old o1", File.ReadAllText(ln.AppData("orders/o1.xml")));
                Assert.Equal("new o1", File.ReadAllText(ln.AppData("orders/o1(1).xml")));
                Assert.Equal("o2", File.ReadAllText(ln.AppData("orders/sub/o2.xml")));
                // Uploaded files are moved out of the source. The hidden file, the locked file and
                // the .exe stay behind, and ordinal sorting makes the comparison independent of
                // listing order.
                Assert.Equal(new[] { ".hidden.xml", "open.xml", "run.exe" }, Directory.GetFiles(source).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray());
            }
        }

        [Fact]
        public void WithoutKeepOpenTheConnectionIsClosedForALongSleep()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                // The print item retriever holds the connection that is closed.
                string queue = "\\" + TestSupport.NewFolder().Replace('/', '\\');
                // With keepOpen='false' and this polling interval, the test expects the service to
                // send a disconnect request to the server.
                TestSupport.WriteConfig(ln.Connection("Sleepy", "pollingInterval='301' keepOpen='false'", "<printer path='" + queue + "' />"));
                TestService service = new TestService();
                service.Start();
                try
                {
                    Assert.True(ln.WaitFor("POST disconnect", 20));
                }
                finally
                {
                    service.Stop();
                }
            }
        }

        [Fact]
        public void ARefusedLoginCoolsTheConnectionDown()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                // The password "wrong" makes the server refuse the login.
                LNConnection connection = new LNConnection(new LNConnectionParameters("Basic", ln.Url, "test", "lnuser",
                    Adapter4Erp.impl.util.encryption.PasswordEncryption.getEncryptionPassword("wrong"), null, null, "Cool", 60, 5, ""));

                // The refused login surfaces as a SecurityException and leaves the connection in
                // cooldown.
                Assert.Throws<System.Security.SecurityException>(() => Await(connection.OpenConnectionAsync()));
                Assert.True(connection.InCooldown());
                // A second open during the cooldown stays pending for the two-second sleep, and
                // the server still records only one connect request.
                Task second = connection.OpenConnectionAsync();
                Thread.Sleep(2000);
                Assert.False(second.IsCompleted);
                Assert.Single(ln.Lines.Where(l => l.StartsWith("POST connect")));
            }
        }

        private static void Await(Task task)
        {
            // GetResult blocks and rethrows the task's own exception instead of an
            // AggregateException, so Assert.Throws sees SecurityException directly.
            task.GetAwaiter().GetResult();
        }
    }
}
