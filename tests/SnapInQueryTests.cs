/*
 * Runs the snap-in's forms and dialogs against the running service, which in turn queries the
 * LNServerStandIn server, and checks what is shown to the user. WithServiceAndLN sets this up in a
 * fixed order. It starts the LN server, writes connection 'A' pointing at it, and starts the
 * service, waiting until it runs. Only then does it open the console. Dialogs are answered by
 * handlers registered with OnDialog before the action that opens them. Answer also captures a
 * message box's text while clicking it.
 */
extern alias scm;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Microsoft.ManagementConsole;
using Xunit;
using ServiceController = scm::System.ServiceProcess.ServiceController;
using ServiceControllerStatus = scm::System.ServiceProcess.ServiceControllerStatus;

namespace Dorveren.LN.Transfer.Tests
{
    /// <summary>
    /// The snap-in's forms and dialogs asking the service (started through the service control
    /// stand-in) and, through it, the LN server stand-in.
    /// </summary>
    public class SnapInQueryTests
    {
        /// <summary>
        /// The text of a message box; Mono keeps it in a field of the box.
        /// </summary>
        private static string MessageText(Form box)
        {
            // Joins the caption with every non-null string instance field found on the box's type,
            // separated by '|'. Tests can then use Contains on the message or StartsWith on the
            // caption, as in 'Upload printers|'.
            return box.Text + "|" + string.Join("|", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)).Where(t => t != null));
        }

        private static void WithServiceAndLN(string content, System.Action<SnapInWindow, LNServerStandIn> test)
        {
            using (LNServerStandIn ln = new LNServerStandIn())
            using (ServiceController controller = new ServiceController("DorverenLNTransfer"))
            {
                // The connection is always named 'A', which every test selects with console.Node;
                // content adds child elements, such as a file share, to its body.
                TestSupport.WriteConfig(ln.Connection("A", "pollingInterval='5'", content));
                controller.Start();
                try
                {
                    // Start returns before the service is running; opening the console earlier
                    // would show it stopped.
                    Assert.True(TestSupport.WaitUntil(() => { controller.Refresh(); return controller.Status == ServiceControllerStatus.Running; }, 30));
                    using (SnapInWindow console = new SnapInWindow())
                    {
                        test(console, ln);
                    }
                }
                finally
                {
                    // Stopping in finally keeps the service from running into the next test when
                    // an assertion inside test fails.
                    controller.Stop();
                }
            }
        }

        /// <summary>
        /// The handler is registered before act runs, because act opens the box. The handler
        /// records the box's text and returns Click's result for button. The method then waits for
        /// DialogAnswered and returns the recorded text.
        /// </summary>
        private static string Answer(SnapInWindow console, System.Action act, string button = "OK")
        {
            string text = null;
            console.OnDialog(box => { text = MessageText(box); return SnapInWindow.Click(box, button); });
            act();
            Assert.True(console.WaitUntil(() => console.DialogAnswered, 30));
            return text;
        }

        [Fact]
        public void TheConnectionFormTestsTheConnectionThroughTheService()
        {
            WithServiceAndLN("", (console, ln) =>
            {
                // Select returns the form shown for the node, and the form's controls are then
                // found by name.
                Control form = console.Select(console.Node("A"));
                Button test = SnapInWindow.Find<Button>(form, "testButton");
                Assert.Contains("The connection succeeded.", Answer(console, test.PerformClick));
                // The changed password is what the next test click sends, so the result reports
                // the server's Unauthorized answer.
                SnapInWindow.Find<TextBox>(form, "passwordTextBox").Text = "wrong";
                Assert.Contains("The connection failed: Unauthorized", Answer(console, test.PerformClick));
                // The service answers with the message unchanged: Mono cannot reach Active Directory.
                Assert.StartsWith("Upload printers|", Answer(console, SnapInWindow.Find<Button>(form, "uploadPrintersButton").PerformClick));
            });
        }

        [Fact]
        public void APrinterOfLNIsAddedAndShowsItsQueueStatus()
        {
            WithServiceAndLN("", (console, ln) =>
            {
                string queue = TestSupport.NewFolder();
                string missing = "\\\\printsrv\\gone";
                // The server's printer list holds only a path that does not exist, and the add
                // dialog must still offer it in its combo box.
                File.WriteAllText(Path.Combine(ln.Data, "printers.txt"), missing + "\n");
                ScopeNode a = console.Node("A");
                console.Select(a);
                bool listed = false;
                console.OnDialog(dialog =>
                {
                    ComboBox paths = SnapInWindow.Find<ComboBox>(dialog, "uncPathComboBox");
                    // Until the server's path is listed, the handler returns false without
                    // clicking, and listed stays false, so the wait below fails.
                    if (!paths.Items.Contains(missing))
                        return false;
                    listed = true;
                    // Turns the queue folder into a UNC-style path. Each slash becomes a
                    // backslash, and the leading one gets another backslash in front. For example,
                    // '/tmp/q' becomes '\\tmp\q', which is why the node is looked up by the
                    // '\\tmp' prefix below.
                    paths.Text = "\\" + queue.Replace('/', '\\');
                    return SnapInWindow.Click(dialog, "OK");
                });
                console.Action("Add printer");
                Assert.True(console.WaitUntil(() => console.DialogAnswered && listed));

                ScopeNode printer = a.Children.Single(c => c.DisplayName.StartsWith("\\\\tmp"));
                Control form = console.Select(printer);
                // The new folder exists, and the form shows its queue status as Ready.
                Assert.Equal("Ready", SnapInWindow.Find<TextBox>(form, "statusTextBox").Text);
                SnapInWindow.Find<CheckBox>(form, "enabledCheckBox").Checked = false;
                // Unchecking the box renames the node at once, before any save.
                Assert.EndsWith("(disabled)", printer.DisplayName);
                console.Action("Delete");
                Assert.DoesNotContain(printer, a.Children);
            });
        }

        [Fact]
        public void AFileShareIsAddedTestedAndRunsItsCommandOnAChosenFile()
        {
            WithServiceAndLN("", (console, ln) =>
            {
                string share = TestSupport.NewFolder();
                ScopeNode a = console.Node("A");
                console.Select(a);
                console.OnDialog(dialog =>
                {
                    // The share is a fresh local folder; the node is later found by a display name
                    // that starts with this path.
                    SnapInWindow.Find<TextBox>(dialog, "uncPathText").Text = share;
                    SnapInWindow.Find<CheckBox>(dialog, "overwriteExistingCheckBox").Checked = true;
                    return SnapInWindow.Click(dialog, "OK");
                });
                console.Action("Add file share");
                Control form = console.Select(a.Children.Single(c => c.DisplayName.StartsWith(share)));

                // The test answer comes from the service checking the folder, shown in a message
                // box.
                Assert.Contains("The folder is available.", Answer(console, SnapInWindow.Find<Button>(form, "testButton").PerformClick));
                string file = Path.Combine(share, "a.txt");
                File.WriteAllText(file, "a");
                // Browse from a command at the root opens the file dialog there.
                SnapInWindow.Find<TextBox>(form, "commandTextBox").Text = "/";
                // Cancelling the file dialog still counts as answered; only that the dialog opened
                // is checked.
                console.OnDialog(dialog => SnapInWindow.Click(dialog, "Cancel"));
                SnapInWindow.Find<Button>(form, "browseButton").PerformClick();
                Assert.True(console.DialogAnswered);
                SnapInWindow.Find<TextBox>(form, "commandTextBox").Text = "/bin/sh";
                SnapInWindow.Find<TextBox>(form, "argumentsTextBox").Text = "-c \"exit 4\"";
                // executeButton opens two dialogs, so two handlers are registered. This one picks
                // the open-file dialog, recognised by an editable combo box and an Open button
                // once the '&' mnemonic is removed. It returns false for any other dialog. The
                // next handler confirms with OK.
                console.OnDialog(dialog =>
                {
                    ComboBox name = SnapInWindow.Controls<ComboBox>(dialog).FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    if (name != null && SnapInWindow.Controls<Button>(dialog).Any(b => b.Text.Replace("&", "") == "Open"))
                    {
                        name.Text = file;
                        return SnapInWindow.Click(dialog, "Open");
                    }
                    return false;
                });
                console.OnDialog(confirm => SnapInWindow.Click(confirm, "OK"));
                // The shell exits with code 4, and the message reports that code, so the exit code
                // of the command reaches the form.
                Assert.Contains("The command ended with exit code 4.", Answer(console, SnapInWindow.Find<Button>(form, "executeButton").PerformClick));
            });
        }

        [Fact]
        public void RetryFailuresRunsTheCommandOnEachFileOfTheFailuresFolder()
        {
            string share = TestSupport.NewFolder();
            string output = TestSupport.NewFolder();
            // The failures folder sits inside the share and holds two files; retrying must treat
            // each one.
            string failures = Path.Combine(share, "failures");
            Directory.CreateDirectory(failures);
            File.WriteAllText(Path.Combine(failures, "f1.txt"), "1");
            File.WriteAllText(Path.Combine(failures, "f2.txt"), "2");
            // The command copies $file into output, so a copy of each failed file in output proves
            // the command ran once per file.
            WithServiceAndLN("<fileShare path='" + share + "' command='/bin/cp $file " + output + "/' />", (console, ln) =>
            {
                Control form = console.Select(console.Node("A").Children.Single(c => c.DisplayName.StartsWith(share)));
                Assert.Contains("2 files retried: 2 succeeded, 0 failed.", Answer(console, SnapInWindow.Find<Button>(form, "retryButton").PerformClick));
                Assert.Equal(new[] { "f1.txt", "f2.txt" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(f => f));
                // Each successful retry removes its file from the failures folder, which ends up
                // empty.
                Assert.Empty(Directory.GetFiles(failures));
            });
        }

        [Fact]
        public void ADownloadFolderAddedAndTestedInTheSnapInIsRunByTheService()
        {
            WithServiceAndLN("", (console, ln) =>
            {
                string target = TestSupport.NewFolder();
                // Puts a file in the server's 'in' folder, the relative source the download folder
                // gets below.
                File.WriteAllText(ln.AppData("in/a.pdf"), "a");
                ScopeNode a = console.Node("A");
                console.Select(a);
                bool emptyRefused = false;
                console.OnDialog(dialog =>
                {
                    // Recorded before the name is typed: OK must be disabled while the name is
                    // empty.
                    emptyRefused = !SnapInWindow.Controls<Button>(dialog).Single(b => b.Text == "OK").Enabled;
                    SnapInWindow.Find<TextBox>(dialog, "nameTextBox").Text = "Invoices";
                    return SnapInWindow.Click(dialog, "OK");
                });
                console.Action("Add download folder");
                Assert.True(emptyRefused);
                Control form = console.Select(a.Children.Single(c => c.DisplayName.StartsWith("Invoices")));
                SnapInWindow.Find<TextBox>(form, "sourceTextBox").Text = "in";
                SnapInWindow.Find<TextBox>(form, "targetTextBox").Text = target;
                SnapInWindow.Find<CheckBox>(form, "archiveCheckBox").Checked = true;
                SnapInWindow.Find<TextBox>(form, "archiveTextBox").Text = "done";

                string source = null, targetResult = null, archive = null;
                console.OnDialog(dialog =>
                {
                    // closeButton becomes enabled only when the checks are done; before that, the
                    // handler returns false and leaves the results unread.
                    if (!SnapInWindow.Find<Button>(dialog, "closeButton").Enabled)
                        return false;
                    source = SnapInWindow.Find<Label>(dialog, "sourceResultLabel").Text;
                    targetResult = SnapInWindow.Find<Label>(dialog, "targetResultLabel").Text;
                    archive = SnapInWindow.Find<Label>(dialog, "archiveResultLabel").Text;
                    return SnapInWindow.Click(dialog, "Close");
                });
                SnapInWindow.Find<Button>(form, "testButton").PerformClick();
                Assert.True(console.WaitUntil(() => console.DialogAnswered, 30));
                Assert.Equal("OK (Storage LN)", source);
                Assert.Equal("OK", targetResult);
                // The archive folder 'done' does not exist on the server yet; the test still
                // reports, and the later run creates done/a.pdf.
                Assert.Equal("Does not exist (Storage LN)", archive);

                SnapInWindow.ClickControl(SnapInWindow.Find<CheckBox>(form, "enabledCheckBox"));
                // Saving asks whether to reload the running service; Yes makes it pick up the
                // newly enabled folder.
                console.OnDialog(reload => SnapInWindow.Click(reload, "Yes"));
                SnapInWindow.Find<Button>(form, "saveButton").PerformClick();
                // The run copies a.pdf into the local target and leaves a copy under 'done' on the
                // server.
                Assert.True(TestSupport.WaitUntil(() => File.Exists(Path.Combine(target, "a.pdf")) && File.Exists(ln.AppData("done/a.pdf")), 40));
            });
        }

        [Fact]
        public void AnUploadFolderIsTestedForIllegalPathsAndThenRunByTheService()
        {
            WithServiceAndLN("", (console, ln) =>
            {
                string source = TestSupport.NewFolder();
                File.WriteAllText(Path.Combine(source, "o.xml"), "o");
                ScopeNode a = console.Node("A");
                console.Select(a);
                console.OnDialog(dialog =>
                {
                    SnapInWindow.Find<TextBox>(dialog, "nameTextBox").Text = "Orders";
                    return SnapInWindow.Click(dialog, "OK");
                });
                console.Action("Add upload folder");
                Control form = console.Select(a.Children.Single(c => c.DisplayName.StartsWith("Orders")));
                SnapInWindow.ClickControl(SnapInWindow.Find<CheckBox>(form, "archiveCheckBox"));
                SnapInWindow.Find<TextBox>(form, "sourceTextBox").Text = source;
                // '../orders' climbs out of the server storage, and the test reports it as an
                // Illegal path; plain 'orders' passes but does not exist yet.
                SnapInWindow.Find<TextBox>(form, "targetTextBox").Text = "../orders";

                string target = null;
                // Each run registers a fresh handler before clicking, because each click of
                // testButton opens a new results dialog.
                System.Action test = () =>
                {
                    console.OnDialog(dialog =>
                    {
                        if (!SnapInWindow.Find<Button>(dialog, "closeButton").Enabled)
                            return false;
                        target = SnapInWindow.Find<Label>(dialog, "targetResultLabel").Text;
                        return SnapInWindow.Click(dialog, "Close");
                    });
                    SnapInWindow.Find<Button>(form, "testButton").PerformClick();
                    Assert.True(console.WaitUntil(() => console.DialogAnswered, 30));
                };
                test();
                Assert.Equal("Illegal path", target);
                SnapInWindow.Find<TextBox>(form, "targetTextBox").Text = "orders";
                test();
                Assert.Equal("Does not exist (Storage LN)", target);

                SnapInWindow.ClickControl(SnapInWindow.Find<CheckBox>(form, "enabledCheckBox"));
                console.OnDialog(reload => SnapInWindow.Click(reload, "Yes"));
                SnapInWindow.Find<Button>(form, "saveButton").PerformClick();
                // The upload puts o.xml into 'orders' on the server and removes it from the local
                // source folder.
                Assert.True(TestSupport.WaitUntil(() => File.Exists(ln.AppData("orders/o.xml")) && !File.Exists(Path.Combine(source, "o.xml")), 40));
            });
        }
    }
}
