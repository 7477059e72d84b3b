/*
 * Maps the getTenantDataRequest XML type, a request with no fields.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("getTenantDataRequest")]
    public class GetTenantDataRequest : LNRequest
    {
        public GetTenantDataRequest() { }
    }
}
