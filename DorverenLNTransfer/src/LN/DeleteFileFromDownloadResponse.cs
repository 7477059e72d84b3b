/*
 * Maps the deleteFileFromDownloadResponse XML type and adds no data to LNResponse.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("deleteFileFromDownloadResponse")]
    public class DeleteFileFromDownloadResponse : LNResponse
    {
        public DeleteFileFromDownloadResponse() { }
    }
}
