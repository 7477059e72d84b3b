/*
 * Request mapped to the getBackendInfoRequest XML type, carrying a configuration string.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("getBackendInfoRequest")]
    public class GetBackendInfoRequest : LNRequest
    {
        public string configuration;

        public GetBackendInfoRequest() { }
    }
}
