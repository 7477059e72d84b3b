/*
 * Reply mapped to the listAppDataFilesResponse XML type, listing file names.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("listAppDataFilesResponse")]
    public class ListAppDataFilesResponse : LNResponse
    {
        /// <summary>
        /// Repeated unwrapped file elements are collected into this array.
        /// </summary>
        [XmlElement("file")]
        public string[] files;

        public ListAppDataFilesResponse() { }
    }
}
