/*
 * Job that runs a file share's configured command against one printed file. When the command fails
 * it copies the file to a failures subfolder, and it can delete the file afterwards. The
 * constructor reads the command, timeout, single-mode and delete flags from the fileShare element
 * whose path matches the item's printer. ExecuteStepAsync then runs the command step and, when
 * deletion is configured, the delete step.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Xml;

using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer
{
    [JobType("PostProcessing")]
    public class PostProcessJob : Job
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(PostProcessJob));

        private const int STEP_EXECUTE = 0;
        private const int STEP_DELETE_FILE = 1;
        private const int AFTER_FINAL_STEP = 2;

        /// <summary>
        /// Shared counter behind SequenceNumber, so IDs are unique across all instances.
        /// </summary>
        private static int sequenceNr = 0;

        private static string[] stepNames = new string[]
        {
            "execute command",
            "delete file",
        };

        private string executable;
        private string arguments;
        private string fileName;
        private string fullFileName;
        private int timeout;
        private bool singleMode;
        private bool deleteFileAfterCommand;
        private string connection;

        public PostProcessJob(string conn,PrintItem item, IPrintItemPrinter itemPrinter) : base(conn)
        {
            this.connection = conn;
            steps = stepNames;
            // The sequence number is to prevent IDs of already failed post-processing jobs to prevent processing another job with the same ID after a while
            // This is because JobQueue.RemoveJobID removes IDs after a while
            ID = itemPrinter.PrintDestination.UNCPath + "##" + item.Filename + "##" + SequenceNumber().ToString();
            Name = "PostProcess-" + item.Filename;
            Status = JobStatus.NEW;
            Initialize(item, itemPrinter);
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so concurrent constructors get
        /// distinct numbers; after Int32.MaxValue the counter restarts at 1.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private static int SequenceNumber()
        {
            if (sequenceNr == Int32.MaxValue)
                sequenceNr = 0;
            return ++sequenceNr;
        }

        private void Initialize(PrintItem item, IPrintItemPrinter itemPrinter)
        {
            fileName = item.Filename;
            fullFileName = Path.Combine(item.Printer.UNCPath, fileName);

            XmlNode root = itemPrinter.Configuration;
            // Selects the fileShare child whose path attribute equals the printer's UNC path; with
            // no match no command is set and both flags stay false.
            string path = "./" + Constants.TAG_FILESHARE + "[@" + Constants.ATTR_PATH + "=\'" + item.Printer.UNCPath + "\']";
            XmlElement fileShareConfig = root.SelectSingleNode(path) as XmlElement;

            if (fileShareConfig != null)
            {
                string command = fileShareConfig.GetAttribute(Constants.ATTR_COMMAND);
                if (!string.IsNullOrEmpty(command))
                {
                    // The command text is read back through SecurityElement.Text, which unescapes
                    // XML entities, before CommandLine splits it into executable and arguments.
                    var element = new SecurityElement(Constants.ATTR_COMMAND, command);
                    command = element.Text;
                    CommandLine cmdLine = new CommandLine(command);
                    executable = cmdLine.Command;
                    arguments = cmdLine.Arguments;
                }
                command = fileShareConfig.GetAttribute(Constants.ATTR_DELETE_FILE_AFTER_COMMAND);
                // Only a case-insensitive "true" enables either flag; anything else, including a
                // missing attribute, leaves it disabled.
                deleteFileAfterCommand = Boolean.TrueString.Equals(command, StringComparison.InvariantCultureIgnoreCase);
                command = fileShareConfig.GetAttribute(Constants.ATTR_COMMAND_SINGLE_MODE);
                singleMode = Boolean.TrueString.Equals(command, StringComparison.InvariantCultureIgnoreCase);
                // Without a commandTimeout attribute the timeout stays -10; an unparsable value is
                // logged, and TryParse leaves the timeout at 0.
                timeout = -10;
                command = fileShareConfig.GetAttribute(Constants.ATTR_COMMAND_TIMEOUT);
                if (!string.IsNullOrEmpty(command))
                {
                    if (!int.TryParse(command, out timeout))
                        log.Error(connection, "Unable to parse 'commandTimeout' value");
                }
            }
        }

        public override async Task<int> ExecuteStepAsync(int stepNumber)
        {
            int nextStep = stepNumber;
            ErrorMessage = string.Empty;

            switch (stepNumber)
            {
                case STEP_EXECUTE:
                    CommandStatus status = await ExecuteCommandAsync();
                    if (!status.IsOK)
                    {
                        // A failed command still moves on to the next step, so it is not re-run,
                        // but its error message counts toward the job's error limit.
                        CopyFileToFailures();
                        ErrorMessage = status.ErrorMessage;
                    }
                    if (deleteFileAfterCommand)
                        nextStep = STEP_DELETE_FILE;
                    else
                    {
                        nextStep = AFTER_FINAL_STEP;
                        Status = JobStatus.SUCCEEDED;
                    }
                    break;
                case STEP_DELETE_FILE:
                    if (deleteFileAfterCommand)
                    {
                        // Waits 5000 ms before deleting; delete errors are only logged, so this
                        // step always ends the job as succeeded.
                        await Task.Delay(5000);
                        DeleteFile();
                    }
                    nextStep = AFTER_FINAL_STEP;
                    Status = JobStatus.SUCCEEDED;
                    break;
            }

            return nextStep;
        }

        private Task<CommandStatus> ExecuteCommandAsync()
        {
            if (string.IsNullOrEmpty(executable))
            {
                log.DebugFormat(connection, "No post-processing needed for file '{0}' (no command has been defined)", fileName);
                return Task.FromResult(new CommandStatus(0));
            }

            // FileInfo.Length throws if the file is missing, and that exception reaches
            // Job.PerformAsync, which fails the job; an empty file skips the command and yields
            // status 0.
            if (new FileInfo(fullFileName).Length == 0)
            {
                log.WarnFormat(connection, "Command execution will be skipped for empty file '{0}'", fullFileName);
                return Task.FromResult(new CommandStatus(0));
            }

            // The command runs on a thread-pool task with the configured timeout and single-mode
            // flag.
            return Task.Run(() => FileShareItemPrinter.ExecuteCommand(connection, executable, arguments, fullFileName, timeout, singleMode));
        }

        private void DeleteFile()
        {
            try
            {
                File.Delete(fullFileName);
            }
            catch (Exception e)
            {
                log.ErrorFormat(connection, "Failed to delete file '{0}', error message: {1}", fileName, e.Message);
            }
        }

        private void CopyFileToFailures()
        {
            string targetPath =
                new DirectoryInfo(Path.Combine(Path.GetDirectoryName(fullFileName), Constants.FAILURES_FOLDER)).FullName;
            // CreateDirectory does nothing when the folder exists, and an exception from it is not
            // caught here; the copy replaces an earlier failure copy of the same name.
            Directory.CreateDirectory(targetPath);
            string target = Path.Combine(targetPath, fileName);
            try
            {
                File.Copy(fullFileName, target, overwrite: true);
            }
            catch (Exception e)
            {
                log.ErrorFormat(connection, "Could not copy '{0}' to the 'failures' folder: {1}", fileName, e.Message);
            }
        }
    }
}
