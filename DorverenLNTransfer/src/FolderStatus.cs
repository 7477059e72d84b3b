namespace Dorveren.LN.Transfer
{

    /// <summary>
    /// FolderStatus object returned as result of a folder check.
    /// </summary>
    [System.SerializableAttribute()]
    public class FolderStatus
    {
        /// <summary>
        /// Whether the checked folder exists.
        /// </summary>    
        public bool Exists { get; set; }

        /// <summary>
        /// Whether the checked folder is writable.
        /// </summary>    
        public bool IsWritable { get; set; }

        /// <summary>
        /// Whether the status of the checked folder is unknown.
        /// </summary>    
        public bool IsUnknown { get; set; }

        /// <summary>
        /// Whether accessing the library failed or time-out.
        /// </summary>    
        public bool LibraryUnavailable { get; set; }

        /// <summary>
        /// Whether check on S3 bucket is successful.
        /// </summary>    
        public bool IsS3Accessible { get; set; }

        /// <summary>
        /// Whether to use S3 bucket or File system.
        /// </summary>    
        public int UseS3 { get; set; }

        /// <summary>
        /// S3 counts as accessible unless a check says otherwise. UseS3 of -1 marks that no choice
        /// has been made yet.
        /// </summary>
        public FolderStatus()
        {
            IsS3Accessible = true;
            UseS3 = -1;
        }
        /// <summary>
        /// Changes this instance and returns it, so it can be used in chained calls.
        /// </summary>
        public FolderStatus AsUnknown()
        {
            IsUnknown = true;
            return this;
        }
    }
}
