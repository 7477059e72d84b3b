using System.Runtime.CompilerServices;
using System.Security.Principal;
using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer
{
    /// <summary>
    /// Represents a file share where an item can be copied to.
    /// </summary>
    public class FileShare : PrintDestination
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(FileShare));
        /// <summary>
        /// Holds the result of the last IsAvailable call; WasAvailable returns it without checking
        /// the share again.
        /// </summary>
        private bool cachedAvailability;
        private string connection;

        /// <summary>
        /// The parameterless constructor leaves the connection null, so log lines from that
        /// instance carry no connection name.
        /// </summary>
        public FileShare(string conn)
        {
            connection = conn;
        }

        public FileShare()
        {
        }

        /// <summary>
        /// When set, allow the saved print items to overwrite an existing item with the same name.
        /// </summary>
        public bool OverwriteExisting { get; set; }


        /// <summary>
        /// Command to be executed after the print items are published.
        /// </summary>
        public string Command { get; set; }

        static SecurityIdentifier authenticatedUsersSID
            = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

        static SecurityIdentifier networkServiceSID
            = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

        /// <summary>
        /// Delete the file after the print items are published.
        /// </summary>
        public bool DeleteFileAfterCommand { get; set; }
        public int CommandTimeout { get; set; }

        /// <summary>
        /// The current status of the file share. No caching is used, the real status of the fileshare will always be checked.
        /// </summary>
        public string Status
        {
            get
            {
                // Any error while probing, such as a network or access failure, leaves the status
                // Unknown, which counts as not available.
                FileShareAvailabilityStatus status = FileShareAvailabilityStatus.Unknown;
                try
                {
                    System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(UNCPath);
                    if (dir.Exists)
                    {
                        status = FileShareAvailabilityStatus.Available;
                    }
                    else
                    {
                        status = FileShareAvailabilityStatus.NonExistent;
                    }
                }
                catch (System.Exception ex)
                {
                    log.WarnFormat(connection, "Unable to get status of FileShare {0} : {1}", this.UNCPath, ex.GetAllMessages());
                }
                return status.ToString();
            }
        }

        public override bool IsAvailable()
        {
            this.cachedAvailability = Status.Equals(FileShareAvailabilityStatus.Available.ToString(), System.StringComparison.InvariantCultureIgnoreCase);
            return this.cachedAvailability;
        }

        public override bool WasAvailable()
        {
            return this.cachedAvailability;
        }
    }
}
