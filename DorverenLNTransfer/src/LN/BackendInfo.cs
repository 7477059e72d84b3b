using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// What the LN backend tells about itself in the getBackendInfo response.
    /// </summary>
    [XmlType("backendInfo")]
    public class BackendInfo
    {
        [XmlElement("protocolVersion")]
        public int ProtocolVersion { get; set; }

        [XmlElement("isMTCloud")]
        public bool IsMTCloud { get; set; }

        [XmlElement("tempS3Bucket")]
        public string TempS3Bucket { get; set; }

        [XmlElement("tempS3Key")]
        public string TempS3Key { get; set; }

        [XmlElement("kmsKeyARN")]
        public string KMSKeyARN { get; set; }

        [XmlElement("appDataS3Bucket")]
        public string AppDataS3Bucket { get; set; }

        [XmlElement("appDataS3Key")]
        public string AppDataS3Key { get; set; }

        /// <summary>
        /// A size such as "500", "200KB", "10MB" or "1GB"; null when there is no limit.
        /// </summary>
        [XmlElement("uploadLimit")]
        public string UploadLimit { get; set; }

        [XmlElement("pollS3ForPrinter")]
        public bool PollS3ForPrinter { get; set; }

        [XmlElement("pollS3ForPrintItem")]
        public bool PollS3ForPrintItem { get; set; }

        /// <summary>
        /// UploadLimit in bytes; 0 when it does not parse.
        /// </summary>
        [XmlIgnore]
        public long UploadLimitBytes
        {
            get
            {
                Match match = Regex.Match(UploadLimit ?? string.Empty, @"^\s*(\d+)\s*([KMG]?)B?\s*$", RegexOptions.IgnoreCase);
                if (!match.Success)
                    return 0;
                long bytes = long.Parse(match.Groups[1].Value);
                switch (match.Groups[2].Value.ToUpperInvariant())
                {
                    case "K": return bytes << 10;
                    case "M": return bytes << 20;
                    case "G": return bytes << 30;
                    default: return bytes;
                }
            }
        }

        /// <summary>
        /// Downloaded files are archived in the application data tree, except on the multi-tenant
        /// cloud, where LN archives them in S3.
        /// </summary>
        public bool ArchiveInAppData()
        {
            return !IsMTCloud;
        }
    }
}
