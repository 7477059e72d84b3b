/*
 * Exception for a failed LN file transfer, with a message alone or a message plus the underlying
 * cause; marked serializable.
 */
using System;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// A file transfer with LN failed.
    /// </summary>
    [Serializable]
    public class FileTransferException : Exception
    {
        public FileTransferException(string message)
            : base(message)
        {
        }

        public FileTransferException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
