/*
 * Reply mapped to the getBackendInfoResponse XML type, wrapping one BackendInfo element.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("getBackendInfoResponse")]
    public class GetBackendInfoResponse : LNResponse
    {
        public BackendInfo backendInfo;

        public GetBackendInfoResponse() { }
    }
}
