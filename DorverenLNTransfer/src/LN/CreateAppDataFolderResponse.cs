/*
 * Maps the createAppDataFolderResponse XML type and adds no data to LNResponse.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("createAppDataFolderResponse")]
    public class CreateAppDataFolderResponse : LNResponse
    {
        public CreateAppDataFolderResponse() { }
    }
}
