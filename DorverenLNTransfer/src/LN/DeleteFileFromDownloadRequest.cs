/*
 * Request mapped to the deleteFileFromDownloadRequest XML type, carrying a single file string.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("deleteFileFromDownloadRequest")]
    public class DeleteFileFromDownloadRequest : LNRequest
    {
        public string file;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor.
        /// </summary>
        public DeleteFileFromDownloadRequest() { }
    }
}
