/*
 * Holds a tenant's S3 bucket, key and KMS key ARN, serialized as tenantDataInfo.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("tenantDataInfo")]
    public class TenantDataInfo
    {
        public string s3bucket;
        public string s3key;
        public string kmskeyarn;
    }
}
