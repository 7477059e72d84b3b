/*
 * Request mapped to the listAppDataFoldersRequest XML type, naming a parent string.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("listAppDataFoldersRequest")]
    public class ListAppDataFoldersRequest : LNRequest
    {
        public string parent;

        public ListAppDataFoldersRequest() { }
    }
}
