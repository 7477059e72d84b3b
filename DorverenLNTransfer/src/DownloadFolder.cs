/*
 * A TransferFolder for downloads, built from its XML element with no added behaviour.
 */
using System.Xml;

namespace Dorveren.LN.Transfer
{
    public class DownloadFolder : TransferFolder
    {
        public DownloadFolder(XmlElement folderConfig) : base(folderConfig)
        {
        }
    }
}
