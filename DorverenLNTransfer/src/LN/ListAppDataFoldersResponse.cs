/*
 * Reply mapped to the listAppDataFoldersResponse XML type, listing folders.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("listAppDataFoldersResponse")]
    public class ListAppDataFoldersResponse : LNResponse
    {
        /// <summary>
        /// Repeated unwrapped folder elements are collected into this array.
        /// </summary>
        [XmlElement("folder")]
        public string[] folders;

        public ListAppDataFoldersResponse() { }
    }
}
