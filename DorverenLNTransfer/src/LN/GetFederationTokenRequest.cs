/*
 * Request mapped to the getFederationTokenRequest XML type, sending an integer bucketType.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("getFederationTokenRequest")]
    public class GetFederationTokenRequest : LNRequest
    {
        public int bucketType;

        public GetFederationTokenRequest() { }
    }
}
