/*
 * Holds the service's XML configuration as one process-wide document. The private constructor
 * resolves the file path next to the executing assembly and starts with an empty document holding
 * only the root element. Load replaces that document from disk and Save writes it back, while
 * callers query it with XPath relative to the root. GetXml returns the file's text as it is on
 * disk, not the in-memory document, with host name and installation id attributes added to the
 * root tag.
 */
using Dorveren.LN.Transfer.Utils;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml;

namespace Dorveren.LN.Transfer
{
    public class Configuration
    {
        /// <summary>
        /// Created during static initialisation, so nothing is read from disk until Load is called.
        /// </summary>
        private static Configuration instance = new Configuration();

        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(Configuration));

        private XmlDocument configDocument;
        private string configFile;

        public static Configuration Instance
        {
            get { return instance; }
        }

        private Configuration()
        {
            // The app setting can override the default relative file name; Path.Combine returns an
            // absolute override unchanged and otherwise resolves it under the assembly's
            // directory.
            string configFilePath = ConfigurationManager.AppSettings[Constants.KEY_CONFIG_FILE_PATH];
            if (string.IsNullOrEmpty(configFilePath))
                configFilePath = Constants.CONFIG_FILE_NAME;
            string path = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath);
            configFile = Path.Combine(path, configFilePath);
            configDocument = new XmlDocument();
            // Ensures a root exists so XPath queries work even before Load.
            GetRootElement();
        }

        public void Save()
        {
            try
            {
                configDocument.Save(configFile);
            }
            catch (Exception e)
            {
                log.ErrorFormat(null, "Saving the configuration file failed: {0}", e.Message);
            }
        }

        public void Load()
        {
            try
            {
                // Read into a new document, as a failed Load empties the document it reads into.
                XmlDocument document = new XmlDocument();
                document.Load(configFile);
                configDocument = document;
            }
            catch (Exception e)
            {
                log.ErrorFormat(null, "Loading the configuration file failed: {0}", e.Message);
            }
        }

        private XmlElement GetRootElement()
        {
            XmlElement root = configDocument.DocumentElement;
            // A document with no element yet gets the root created on demand; it lives only in
            // memory until Save.
            if (root == null)
            {
                root = configDocument.CreateElement(Constants.TAG_ROOT);
                configDocument.AppendChild(root);
            }
            return root;
        }

        public XmlNodeList GetXmlNodes(string xpath)
        {
            XmlElement root = GetRootElement();
            return root.SelectNodes(xpath);
        }

        public XmlNode GetXmlNode(string xpath)
        {
            XmlElement root = GetRootElement();
            return root.SelectSingleNode(xpath);
        }

        public void ClearRestart()
        {
            configDocument.DocumentElement.SetAttribute(Constants.ATTR_NEED_RESTART, $"false");
            Save();
        }

        public bool NeverS3()
        {
            // Only the exact lowercase string "true" counts; a missing attribute reads as an empty
            // string and gives false.
            return "true".Equals(configDocument.DocumentElement.GetAttribute(Constants.ATTR_NEVER_S3));
        }

        public string GetXml()
        {
            string xml = File.ReadAllText(configFile);
            string id = getGuid();
            // String.Replace rewrites every occurrence of the root tag opening, e.g.
            // "<cloudPrinting needRestart=..." becomes "<cloudPrinting host="…" id="…"
            // needRestart=...".
            return xml.Replace("<" + Constants.TAG_ROOT, "<" + Constants.TAG_ROOT + " " + "host" + "=\"" + GetFQHost() + "\"" + " " + "id" + "=\"" + id + "\"");
        }

        private string getGuid()
        {
            string idFile = "C:\\ProgramData\\Dorveren\\LN Transfer\\InstallId.txt";
            string id;
            // The id is created once and persisted, so later calls and restarts reuse the same
            // value.
            if (File.Exists(idFile))
            {
                id = File.ReadAllText(idFile);
            }
            else
            {
                id = Guid.NewGuid().ToString();
                File.WriteAllText(idFile, id);
            }
            return id;
        }

        private static string GetFQHost()
        {
            try
            {
                var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                // Only a DNS name containing a dot is taken as fully qualified; otherwise the next
                // fallback is tried.
                if (!string.IsNullOrWhiteSpace(hostEntry.HostName) && hostEntry.HostName.Contains("."))
                {
                    return hostEntry.HostName;
                }
            }
            catch { }

            try
            {
                var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                var hostName = Environment.MachineName;
                if (!string.IsNullOrWhiteSpace(domainName))
                {
                    // Example: machine name "PC1" with domain "corp.local" gives "pc1.corp.local";
                    // failures in either stage are swallowed and the bare machine name is the last
                    // resort.
                    return $"{hostName}.{domainName}".ToLowerInvariant();
                }
            }
            catch { }

            return Environment.MachineName;
        }
    }
}
