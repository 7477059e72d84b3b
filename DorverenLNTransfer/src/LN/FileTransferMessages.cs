/*
 * Declares the request and response types exchanged as XML with the LN backend to move, copy,
 * create and check files and folders. Each XmlType string is the element name on the wire, and the
 * public field names become child element names, so changing either changes the message format. A
 * request derives from LNRequest and is sent together with the response type the caller expects.
 * Most responses here carry no fields.
 */
using System;
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("moveDownloadToS3ArchiveRequest")]
    public class MoveDownloadToS3ArchiveRequest : LNRequest
    {
        public String src;
        /// <summary>
        /// The handler leaves this null when the folder does not archive; its error log then calls
        /// the operation a delete rather than an archive.
        /// </summary>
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
        /// The handler sends 0 when the folder's DoOverwrite is set and 1 otherwise.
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
        /// <summary>
        /// Same 0/1 encoding as the S3 move request, taken from DoOverwrite.
        /// </summary>
        public Int32 rename;
    }

    [XmlType("moveUploadToAppDataFolderResponse")]
    public class MoveUploadToAppDataFolderResponse : LNResponse
    {
    }
}

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// The answer names the copy in the download area.
    /// </summary>
    [XmlType("copyAppDataFileToDownloadRequest")]
    public class CopyAppDataFileToDownloadRequest : LNRequest
    {
        public String file;
    }

    [XmlType("copyAppDataFileToDownloadResponse")]
    public class CopyAppDataFileToDownloadResponse : LNResponse
    {
        /// <summary>
        /// Backend name of the copy in the download area; the handler streams it from this name and
        /// then asks for it to be deleted.
        /// </summary>
        public String file;
    }

    [XmlType("copyAppDataFileToS3Request")]
    public class CopyAppDataFileToS3Request : LNRequest
    {
        public String file;
    }

    [XmlType("copyAppDataFileToS3Response")]
    public class CopyAppDataFileToS3Response : LNResponse
    {
    }

    [XmlType("createAppDataFolderRequest")]
    public class CreateAppDataFolderRequest : LNRequest
    {
        public String path;
    }

    [XmlType("checkAppDataFolderRequest")]
    public class CheckAppDataFolderRequest : LNRequest
    {
        public String path;
    }

    /// <summary>
    /// 1 for yes, 0 for no.
    /// </summary>
    [XmlType("checkAppDataFolderResponse")]
    public class CheckAppDataFolderResponse : LNResponse
    {
        /// <summary>
        /// Only the value 1 maps to true in the handler; any other value counts as no.
        /// </summary>
        public Int32 exists;
        public Int32 writable;
    }
}
