/*
 * Reply wrapping one FederationToken, whose five public string fields map to XML elements of the
 * same names.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("getFederationTokenResponse")]
    public class GetFederationTokenResponse : LNResponse
    {
        public FederationToken federationToken;

        public GetFederationTokenResponse() { }
    }

    [XmlType("federationToken")]
    public class FederationToken
    {
        public string AccessKeyId;
        public string SecretAccessKey;
        public string SessionToken;
        /// <summary>
        /// Expiration stays a raw string, and no date parsing happens here.
        /// </summary>
        public string Expiration;
        public string RegionCode;

        public FederationToken() { }
    }
}
