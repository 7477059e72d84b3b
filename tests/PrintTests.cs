using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Dorveren.LN.Transfer.Tests
{
    /// <summary>
    /// Print items of the LN server stand-in, printed by the service on printers (folders through
    /// the System.Printing stand-in) and file shares.
    /// </summary>
    public class PrintTests
    {
        /// <summary>
        /// A print item in LN for the printer or share whose path ends in queue.
        /// </summary>
        private static string AddItem(LNServerStandIn ln, string queue, string name, string content, DateTime created)
        {
            // The queue name is the last folder name of the printer or share path; the last write
            // time is set to created, which is the age the oldest-first order is judged by.
            string file = Path.Combine(ln.Data, "printitems", queue, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            File.SetLastWriteTimeUtc(file, created);
            return file;
        }

        private static string Status(string item)
        {
            // Other values seen in these tests are "done", "in.progress" and "failed: <reason>".
            return File.Exists(item + ".status") ? File.ReadAllText(item + ".status") : "new";
        }

        /// <summary>
        /// A folder and the printer path "\\tmp\..." that names it.
        /// </summary>
        private static string NewQueue(out string printer)
        {
            string folder = TestSupport.NewFolder();
            // For folder "/tmp/abc" the slashes become backslashes, giving "\tmp\abc", and one
            // more leading backslash gives "\\tmp\abc".
            printer = "\\" + folder.Replace('/', '\\');
            return folder;
        }

        [Theory]
        [InlineData("")]
        [InlineData("--no-download")]
        public void ItemsArePrintedOnTheirPrinterOldestFirstAndDoneInLN(string serverOptions)
        {
            using (LNServerStandIn ln = new LNServerStandIn(serverOptions))
            {
                string printer;
                string queue = NewQueue(out printer);
                // a.txt is one hour old and b.txt two hours old, so b.txt must be printed first
                // although its name sorts last.
                string newer = AddItem(ln, Path.GetFileName(queue), "a.txt", "newer", DateTime.UtcNow.AddHours(-1));
                string older = AddItem(ln, Path.GetFileName(queue), "b.txt", "older", DateTime.UtcNow.AddHours(-2));

                TestSupport.RunService(ln.Connection("Print", "pollingInterval='5'", "<printer path='" + printer + "' />"),
                    () => Status(newer) == "done" && Status(older) == "done");

                // The jobs' file names are sorted ordinally, and the assertion expects that order
                // to put the older item's content first.
                string[] jobs = Directory.GetFiles(queue).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                Assert.Equal(new[] { "older", "newer" }, jobs.Select(File.ReadAllText).ToArray());
                // Downloaded temp files are destroyed; those that failed to download stay.
                Assert.Equal(serverOptions == "" ? 0 : 2, Directory.GetFiles(Path.Combine(ln.Data, "temp")).Length);
            }
        }

        [Fact]
        public void AnOfflinePrinterGetsNothingUntilItIsBack()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                string printer;
                string queue = NewQueue(out printer);
                // The printer starts offline, before the item exists and before the service runs.
                File.WriteAllText(Path.Combine(queue, "offline"), "");
                string item = AddItem(ln, Path.GetFileName(queue), "a.txt", "a", DateTime.UtcNow);

                TestSupport.RunService(ln.Connection("Offline", "pollingInterval='5'", "<printer path='" + printer + "' />"), () =>
                {
                    // While the marker file still exists, any retrieval of print items logged for
                    // this connection fails the test at once.
                    if (File.Exists(Path.Combine(queue, "offline")) && TestSupport.LogLines().Any(l => l.StartsWith("[Offline] Retrieve print items")))
                        Assert.True(false, "Print items were asked for an offline printer");
                    // After the service has logged the printer as unavailable at least twice, the
                    // marker is removed so the printer comes back; the 90 second limit leaves room
                    // for those polls.
                    if (File.Exists(Path.Combine(queue, "offline")) && TestSupport.LogLines().Count(l => l.Contains(printer + " is not available")) >= 2)
                        File.Delete(Path.Combine(queue, "offline"));
                    return Status(item) == "done";
                }, 90);

                Assert.Equal("a", File.ReadAllText(Directory.GetFiles(queue).Single()));
            }
        }

        [Fact]
        public void AKnownPrinterStatusIsCheckedAgainOnlyAfterTenMinutes()
        {
            string printer;
            string queue = NewQueue(out printer);
            Printer destination = new Printer("conn");
            // Initialize reads the printer's status at once, while the folder has no offline
            // marker.
            destination.Initialize(printer);

            Assert.True(destination.IsAvailable());
            File.WriteAllText(Path.Combine(queue, "offline"), "");
            // Still true although the marker now exists, because the status read by Initialize is
            // kept rather than read again this soon.
            Assert.True(destination.IsAvailable());
            // A path whose folder does not exist is unavailable from the first check.
            Assert.False(new Printer("conn").With(printer + "\\missing").IsAvailable());
        }

        [Fact]
        public void FileShareItemsAreWrittenThenTheCommandRunsAndFailuresAreKept()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                string share = TestSupport.NewFolder();
                string script = Path.Combine(TestSupport.NewFolder(), "command.sh");
                // The script appends its argument to "<share>.log", a sibling of the share folder
                // reached through dirname and "..", and exits with 1 when the file name contains
                // "bad".
                File.WriteAllText(script, "echo \"$1\" >> \"$(dirname \"$1\")/../" + Path.GetFileName(share) + ".log\"; case \"$1\" in *bad*) exit 1;; esac");
                // good.txt already exists in the share, so the new item must not replace it; the
                // assertions expect it written as good(1).txt instead.
                File.WriteAllText(Path.Combine(share, "good.txt"), "old");
                string good = AddItem(ln, Path.GetFileName(share), "good.txt", "good", DateTime.UtcNow.AddMinutes(-2));
                string bad = AddItem(ln, Path.GetFileName(share), "bad.txt", "bad", DateTime.UtcNow.AddMinutes(-1));
                string commandLog = share + ".log";

                // $file in the command stands for the written file; the wait ends once both items
                // are done, two command runs are logged, and good(1).txt and bad.txt have been
                // removed from the share.
                TestSupport.RunService(ln.Connection("Share", "pollingInterval='5'", "<fileShare path='" + share + "' command='/bin/sh " + script + " $file' deleteFileAfterCommand='true' />"),
                    () => Status(good) == "done" && Status(bad) == "done" && File.Exists(commandLog) && File.ReadAllLines(commandLog).Length >= 2
                        && !File.Exists(Path.Combine(share, "bad.txt")) && !File.Exists(Path.Combine(share, "good(1).txt")), 40);

                Assert.Equal("old", File.ReadAllText(Path.Combine(share, "good.txt")));
                Assert.Contains(Path.Combine(share, "good(1).txt"), File.ReadAllLines(commandLog));
                // The item whose command exited with 1 was kept under failures, with its content.
                Assert.Equal("bad", File.ReadAllText(Path.Combine(share, "failures", "bad.txt")));
            }
        }

        [Fact]
        public void AFailedPrintSetsTheItemFailedWithItsReason()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                string share = TestSupport.NewFolder();
                // A folder named a.txt takes the item's place, so even overwriteExisting='true'
                // cannot write the file and the print fails.
                Directory.CreateDirectory(Path.Combine(share, "a.txt"));
                string item = AddItem(ln, Path.GetFileName(share), "a.txt", "a", DateTime.UtcNow);

                // The wait ends on any final status, success or failure, so the assertion below
                // sees the outcome whatever it is.
                TestSupport.RunService(ln.Connection("Fail", "pollingInterval='5'", "<fileShare path='" + share + "' overwriteExisting='true' />"),
                    () => Status(item) != "new" && Status(item) != "in.progress");

                Assert.StartsWith("failed: Cannot publish to file share " + share, Status(item));
            }
        }

        [Fact]
        public void TheItemPrinterNamedInTheConfigIsUsedAndAnUnknownOneFallsBackToTheDefault()
        {
            XmlDocument doc = new XmlDocument();
            // The first printer names an existing item printer type; the second names a type that
            // does not exist.
            doc.LoadXml("<connection><printer path='\\\\srv\\named'><itemPrinter type='Dorveren.LN.Transfer.FileShareItemPrinter' /></printer>" +
                "<printer path='\\\\srv\\unknown'><itemPrinter type='No.Such.ItemPrinter' /></printer></connection>");

            IPrintItemPrinter named = PrintItemPrinterPool.Instance.GetItemPrinter("conn", new Printer("conn").With("\\\\srv\\named"), doc.DocumentElement);
            IPrintItemPrinter unknown = PrintItemPrinterPool.Instance.GetItemPrinter("conn", new Printer("conn").With("\\\\srv\\unknown"), doc.DocumentElement);

            Assert.Equal("FileShareItemPrinter", named.GetType().Name);
            Assert.IsType<DefaultPrintItemPrinter>(unknown);
        }

        [Fact]
        public void AllPrintersTakesTheDestinationsOfLN()
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            {
                string existing;
                string folder = NewQueue(out existing);
                string missing = existing + "-missing";
                // printers.txt lists two printers to LN; only the first has a folder, so the
                // second is unavailable.
                File.WriteAllText(Path.Combine(ln.Data, "printers.txt"), existing + "\n" + missing + "\n");
                string item = AddItem(ln, Path.GetFileName(folder), "a.txt", "a", DateTime.UtcNow);
                // This item's queue is the missing printer's folder name, so it cannot be printed
                // and must stay "new".
                string waiting = AddItem(ln, Path.GetFileName(folder) + "-missing", "b.txt", "b", DateTime.UtcNow);

                // allPrinters='true' with no printer elements makes the service take its printers
                // from LN's list.
                TestSupport.RunService(ln.Connection("All", "pollingInterval='5' allPrinters='true'", ""), () => Status(item) == "done");

                Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "a.txt")));
                Assert.Equal("new", Status(waiting));
            }
        }
    }

    static class PrinterExtensions
    {
        /// <summary>
        /// Initializes the printer and returns it, so a printer can be made and pointed at a path
        /// in one expression.
        /// </summary>
        public static Printer With(this Printer printer, string path)
        {
            printer.Initialize(path);
            return printer;
        }
    }
}
