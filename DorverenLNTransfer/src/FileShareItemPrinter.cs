/*
 * Copies print items to a file share and runs commands over them. PrintAsync reads the overwrite
 * setting for the item's share from the Configuration XML, then writes the stream on a pool thread
 * through PublishToShare. PostProcessAsync runs nothing itself; it only pushes a PostProcessJob
 * onto the queue it is given. ExecuteCommand is static: it puts the file name into the arguments,
 * optionally holds the shared command mutex, waits for the process, kills its whole tree on
 * timeout, and reports every outcome in a CommandStatus instead of throwing.
 */
using Dorveren.LN.Transfer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.IO;
using System.Configuration;

namespace Dorveren.LN.Transfer
{
    class FileShareItemPrinter : IPrintItemPrinter, IPostProcessor<PrintItem>
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(FileShareItemPrinter));

        private string connection;

        /// <summary>
        /// PrintItemPrinterPool sets this each time it hands out the printer; PrintAsync reads its
        /// fileShare elements, so it must be set before printing.
        /// </summary>
        public XmlNode Configuration { get; set; }

        public FileShareItemPrinter(string conn)
        {
            connection = conn;
        }

        #region IPrintItemPrinter Members

        public PrintDestination PrintDestination { get; set; }

        public Task<PrintResult> PrintAsync(PrintItem printItem)
        {
            // Stays false when no fileShare element's path matches, so the item then gets a unique
            // name instead of replacing a file.
            Boolean overwriteExisting = false;
            // The path is compared with each element's attribute, not put into an XPath literal,
            // so any character in it matches.
            XmlElement printerElem = this.Configuration.SelectNodes("./fileShare").OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("path") == printItem.Printer.UNCPath);
            if (printerElem != null)
            {
                string overwriteString = printerElem.GetAttribute("overwriteExisting");
                // Only the text "true" in any casing enables overwriting; a missing attribute or
                // any other value gives false.
                overwriteExisting = StringComparer.InvariantCultureIgnoreCase.Equals(overwriteString, Boolean.TrueString);
            }
            // The setting is read on the caller's thread before Task.Run; only the copy runs on a
            // pool thread.
            return Task.Run<PrintResult>(() =>
            {
                log.InfoFormat(connection, "Sending item '{0}' to file share {1}", printItem.Filename, PrintDestination.UNCPath);
                return PublishToShare(overwriteExisting, printItem);
            });
        }

        /// <summary>
        /// A post process is delegated to a queue and is executed when there's no process using the same key. 
        /// This guarantees single-mode execution of the post process based on a key.
        /// </summary>
        /// <param name="item">Printed item.</param>
        /// <param name="arguments">Exactly one argument: the queue where the posted process is registered to.</param>
        /// <returns>A task to track the state of the execution.</returns>
        public Task<PostProcessResult> PostProcessAsync(PrintItem item, params object[] arguments)
        {
            // A wrong argument is reported through an already completed result, not an exception.
            if (arguments.Length != 1)
            {
                return Task.FromResult<PostProcessResult>(new PostProcessResult("PostProcessAsync needs exacty one argument"));
            }
            if (!(arguments[0] is JobQueue<PostProcessJob> postProcessQueue))
            {
                return Task.FromResult<PostProcessResult>(new PostProcessResult("PostProcessAsync needs argument of type JobQueue"));
            }
            return Task.Run(() =>
            {
                var postProcessJob = new PostProcessJob(connection, item, this);
                // The result only means the job was queued, not that its command has run.
                postProcessQueue.Push(postProcessJob);
                return Task.FromResult(new PostProcessResult());
            });
        }

        /// <summary>
        /// With singleMode, runs from all callers are serialized through
        /// LNTransferAgent.CommandMutex. Failures to start, to get the mutex, or others are caught
        /// and returned as ErrorOccurred with the message.
        /// </summary>
        public static CommandStatus ExecuteCommand(string conn, string command, string arguments, string fileName, int timeout, bool singleMode = false) 
        {
            CommandStatus rc = new CommandStatus(0);
            // A name with spaces is quoted unless the arguments already quote "$file": file "a
            // b.pdf" with arguments "-p $file" gives -p "a b.pdf", while arguments "-p "$file""
            // keep the bare name so it is not quoted twice.
            if (fileName.Contains(" ") && !arguments.Contains("\"$file\""))
            {
                fileName = "\"" + fileName + "\"";
            }
            bool haveMutex = false;
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = command;
            startInfo.Arguments = arguments.Replace("$file", fileName);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            try
            {
                // One hour in milliseconds (3,600,000); a timeout of 0 or less uses it, while a
                // timeout of 5 gives 300,000.
                int defaultWait = 60 * 60 * 1000;
                int execTimeout = defaultWait;
                if (timeout > 0)
                {
                    execTimeout = timeout * 60 * 1000; // Timeout is configured in minutes.
                }

                if (singleMode)
                {
                    log.DebugFormat(conn, "Trying to obtain mutex for single-mode command execution (file = {0})", fileName);
                    // The mutex wait always uses the one-hour default, not the configured command
                    // timeout.
                    haveMutex = LNTransferAgent.CommandMutex.WaitOne(defaultWait);
                    if (!haveMutex)
                    {
                        // Caught below and recorded as an error status; haveMutex is false, so
                        // finally does not release.
                        throw new Exception("Failed to obtain mutex for command execution");
                    }
                    log.DebugFormat(conn, "Obtained mutex for single-mode command execution (file = {0})", fileName);
                }

                using (Process process = StartNewProcess(conn, startInfo))
                {
                    log.InfoFormat(conn, "Executing command '{0} {1}'", startInfo.FileName, startInfo.Arguments);
                    // On timeout ExitCode stays 0, and TimeoutOccurred alone makes IsOK false.
                    if (!process.WaitForExit(execTimeout))
                    {
                        log.ErrorFormat(conn, "Command '{0} {1}' did not complete in the configured time, and will be terminated", startInfo.FileName, startInfo.Arguments);
                        KillProcessTree(conn, process);
                        rc.TimeoutOccurred = true;
                    }
                    else
                    {
                        // The process completed
                        if (process.ExitCode == 0)
                        {
                            log.InfoFormat(conn, "Command '{0} {1}' exited successfully", startInfo.FileName, startInfo.Arguments);
                        }
                        else
                        {
                            log.ErrorFormat(conn, "Command '{0} {1}' exited with code '{2}'", startInfo.FileName, startInfo.Arguments, process.ExitCode);
                        }
                        rc.ExitCode = process.ExitCode;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(conn, ex.Message);
                log.ErrorFormat(conn, "Error executing command '{0} {1}'", startInfo.FileName, startInfo.Arguments);
                rc.ErrorOccurred = true;
                rc.ErrorMessage = ex.Message;
            }
            finally
            {
                // Released only when acquired, on every path including timeouts and exceptions, so
                // later single-mode runs are not blocked.
                if (haveMutex)
                {
                    log.DebugFormat(conn, "Releasing mutex for single-mode command execution (file = {0})", fileName);
                    LNTransferAgent.CommandMutex.ReleaseMutex();
                }
            }


            return rc;
        }

        private static Process StartNewProcess(string conn, ProcessStartInfo startInfo)
        {
            Process process = new Process();
            if (startInfo == null)
            {
                throw new ArgumentNullException("startInfo");
            }

            process.StartInfo = startInfo;
            // Process.Start returns false when no new process was started and an existing one was
            // reused; the debug text reflects which.
            bool started = process.Start();
            if (log.IsDebugEnabled)
            {
                StringBuilder msg = new StringBuilder();
                msg.Append(started ? "Started new" : "Reusing")
                    .Append(" Process");
                // Each property read is guarded on its own, so one that throws, such as after the
                // process has exited, does not drop the rest of the message.
                try
                {
                    msg.Append(", ID = ").Append(process.Id);
                }
                catch
                { // Ignoring exceptions
                }

                try
                {
                    msg.Append(", Name = ").Append(process.ProcessName);
                }
                catch
                { // Ignoring exceptions
                }

                try
                {
                    msg.Append(", HasExited = ").Append(process.HasExited);
                    if (process.HasExited)
                    {
                        msg.Append(", ExitCode = ").Append(process.ExitCode);
                    }
                }
                catch
                {
                    // Ignoring exceptions
                }
                log.Debug(conn, msg.ToString());
            }
            return process;
        }

        #endregion


        /// <summary>
        /// Writes the item's stream to the share of its Printer and reports success or failure as a
        /// PrintResult.
        /// </summary>
        private static PrintResult PublishToShare(bool overwriteExisting, PrintItem printItem)
        {
            string filename = System.IO.Path.GetFileName(printItem.Filename);
            if (string.IsNullOrEmpty(filename))
            {
                // With no file name, the item ID is used with colons replaced, e.g. "abc:123"
                // becomes "abc_123".
                filename = printItem.ID.ID.Replace(":", "_");
            }
            string destination = string.Format("{0}\\{1}", printItem.Printer.UNCPath, filename);

            if (!overwriteExisting)
            {
                // The returned path replaces the destination, and the item's Filename is updated
                // to match, so the item records the name actually written.
                destination = Utils.FileHelper.CreateUniqueEmptyFile(destination);
                printItem.Filename = System.IO.Path.GetFileName(destination);
            }

            try
            {
                // Open source and create destination
                using (System.IO.Stream destinationStream = new System.IO.FileStream(destination, System.IO.FileMode.Create))
                    printItem.Contents.CopyTo(destinationStream);
            }
            catch (Exception ex)
            {
                // A failed copy becomes an unsuccessful PrintResult carrying the share path and
                // message.
                return new PrintResult(false, 0, $"Cannot publish to file share {printItem.Printer.UNCPath}: {ex.Message}");
            }
            return new PrintResult(true, 0, "");
        }

        /// <summary>
        /// Recurses depth-first, so each child's descendants are killed before the child and the
        /// given process last; a failed Kill is only logged, so the rest of the tree is still
        /// attempted.
        /// </summary>
        private static void KillProcessTree(string conn, Process process)
        {
            foreach (var child in process.GetChildProcesses())
            {
                KillProcessTree(conn, child);
            }

            try
            {
                process.Kill();
            }
            catch (Exception ex)
            {
                log.Warn(conn, ex.Message);
            }
        }
    }
}
