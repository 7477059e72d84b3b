/*
 * Records how one command run ended: timeout, error with message, or exit code. FinishedNormally
 * means neither timeout nor error, and IsOK also needs exit code 0, so a run that exits with code
 * 2 is finished but not OK.
 */
using System;

namespace Dorveren.LN.Transfer
{
    [Serializable]
    public class CommandStatus
    {
        public bool TimeoutOccurred { get; set; } // Command Timeout

        public bool ErrorOccurred { get; set; }

        public string ErrorMessage { get; set; }

        public int ExitCode { get; set; }

        public bool FinishedNormally
        {
            get
            {
                return !TimeoutOccurred && !ErrorOccurred;
            }
        }

        public bool IsOK
        {
            get
            {
                return FinishedNormally && ExitCode == 0;
            }
        }

        public CommandStatus(int exitCode)
        {
            ExitCode = exitCode;
        }

        /// <summary>
        /// ExitCode stays 0 here, so only ErrorOccurred keeps IsOK false for a failed run.
        /// </summary>
        public CommandStatus(Exception ex)
        {
            ErrorOccurred = true;
            ErrorMessage = ex.Message;
        }
    }
}
