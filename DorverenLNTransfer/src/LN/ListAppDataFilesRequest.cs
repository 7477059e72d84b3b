/*
 * Request mapped to the listAppDataFilesRequest XML type, naming a parent and optional excludes.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("listAppDataFilesRequest")]
    public class ListAppDataFilesRequest : LNRequest
    {
        public string parent;
        /// <summary>
        /// Each entry is written as a repeated exclude element with no wrapper.
        /// </summary>
        [XmlElement("exclude")]
        public string[] excludes;

        public ListAppDataFilesRequest() { }
    }
}
