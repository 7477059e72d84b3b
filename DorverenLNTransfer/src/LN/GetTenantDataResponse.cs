/*
 * Reply mapped to the getTenantDataResponse XML type, wrapping one TenantDataInfo element.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("getTenantDataResponse")]
    public class GetTenantDataResponse : LNResponse
    {
        public TenantDataInfo tenantDataInfo;

        public GetTenantDataResponse() { }
    }
}
