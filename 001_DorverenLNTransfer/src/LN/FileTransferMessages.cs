using System;
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// XmlType names must match the element names the backend expects, so renaming them breaks the
    /// protocol.
    /// </summary>
    [XmlType("moveDownloadToS3ArchiveRequest")]
    public class MoveDownloadToS3ArchiveRequest : LNRequest
    {
        public String src;
        public String target;
    }

    [XmlType("moveDownloadToS3ArchiveResponse")]
    public class MoveDownloadToS3ArchiveResponse : LNResponse
    {
    }

    [XmlType("moveS3ToAppDataFolderRequest")]
    public class MoveS3ToAppDataFolderRequest : LNRequest
    {
        public String file;
        /// <summary>
        /// 1 asks LN to rename when the target already exists, and 0 allows it to overwrite.
        /// </summary>
        public Int32 rename;
    }

    [XmlType("moveS3ToAppDataFolderResponse")]
    public class MoveS3ToAppDataFolderResponse : LNResponse
    {
    }

    [XmlType("moveDownloadToAppDataArchiveRequest")]
    public class MoveDownloadToAppDataArchiveRequest : LNRequest
    {
        /// <summary>
        /// If target is null, the request is sent without an archive location, which the handler
        /// logs as a delete.
        /// </summary>
        public String src;
        public String target;
    }

    [XmlType("moveDownloadToAppDataArchiveResponse")]
    public class MoveDownloadToAppDataArchiveResponse : LNResponse
    {
    }

    [XmlType("moveUploadToAppDataFolderRequest")]
    public class MoveUploadToAppDataFolderRequest : LNRequest
    {
        public String src;
        public String target;
        public Int32 rename;
    }

    [XmlType("moveUploadToAppDataFolderResponse")]
    public class MoveUploadToAppDataFolderResponse : LNResponse
    {
    }
}
