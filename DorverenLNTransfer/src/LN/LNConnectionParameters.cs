/*
 * Holds the settings of one LN connection, read either from a connection element of the XML
 * configuration or passed in field by field. Name, context and the two polling intervals come from
 * attributes of the element, while the other values come from child elements found by relative
 * XPath. The password and, when present, the encrypted ionapi JSON both go through
 * PasswordEncryption.getDecryptedPasswords, the password only when Password is read.
 */
using System.Xml;
using Adapter4Erp.impl.util.encryption;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// The settings of one LN connection. The password stays encrypted until Password is read.
    /// </summary>
    public class LNConnectionParameters
    {
        /// <summary>
        /// Relative to the connection element and ending in a slash, so ReadText only appends a tag
        /// name.
        /// </summary>
        private const string XPATH_LN_CONNECTION = "./" + Constants.TAG_ITEMRETRIEVER + "/" + Constants.TAG_LN_CONNECTION + "/";

        public string AuthenticationType { get; private set; }
        public string BaseURL { get; private set; }
        public string Environment { get; private set; }
        public string Username { get; private set; }
        public string EncryptedPassword { get; private set; }
        public string Command { get; private set; }
        public string IonapiJson { get; private set; }
        public string ConnectionName { get; private set; }
        public int PollingInterval { get; private set; }
        public int PollingIntervalS3 { get; private set; }
        public string Context { get; private set; }

        public string Password
        {
            // Decrypts again on each read and keeps no plain copy; a null or empty stored value
            // gives an empty string without calling the decryptor.
            get { return string.IsNullOrEmpty(EncryptedPassword) ? string.Empty : PasswordEncryption.getDecryptedPasswords(EncryptedPassword); }
        }

        /// <summary>
        /// Reads a connection element of the configuration. The ionapi JSON is stored either plain
        /// in ionapiJson or encrypted in ionapiJsonX; the encrypted one wins.
        /// </summary>
        public LNConnectionParameters(XmlNode connectionConfig)
        {
            // Throws InvalidCastException if the node is not an element, such as a text or comment
            // node.
            XmlElement connection = (XmlElement)connectionConfig;
            ConnectionName = connection.GetAttribute(Constants.ATTR_NAME);
            Context = connection.GetAttribute(Constants.ATTR_CONTEXT);
            PollingInterval = ReadInt(connection, Constants.ATTR_POLLING_INTERVAL, Constants.DEFAULT_INTERVAL);
            PollingIntervalS3 = ReadInt(connection, Constants.ATTR_POLLING_INTERVAL_S3, Constants.DEFAULT_INTERVAL_S3);

            // The basic type applies only when the element is missing; an empty element yields an
            // empty string, since ReadText returns null only for an absent node.
            AuthenticationType = ReadText(connection, Constants.TAG_LN_AUTHENTICATION_TYPE) ?? Constants.AUTHENTICATION_TYPE_BASIC;
            BaseURL = ReadText(connection, Constants.TAG_LN_BASE_URL);
            Environment = ReadText(connection, Constants.TAG_LN_ENVIRONMENT);
            Username = ReadText(connection, Constants.TAG_LN_USERNAME);
            EncryptedPassword = ReadText(connection, Constants.TAG_LN_PASSWORD);
            Command = ReadText(connection, Constants.TAG_LN_COMMAND);
            IonapiJson = ReadText(connection, Constants.TAG_LN_IONAPI_JSON);
            string encryptedIonapiJson = ReadText(connection, Constants.TAG_LN_IONAPI_JSON_X);
            if (!string.IsNullOrEmpty(encryptedIonapiJson))
            {
                // Runs after the plain value is read, so a non-empty encrypted value replaces it.
                IonapiJson = PasswordEncryption.getDecryptedPasswords(encryptedIonapiJson);
            }
        }

        /// <summary>
        /// Takes the password still encrypted and checks none of the values.
        /// </summary>
        public LNConnectionParameters(string authenticationType, string baseURL, string environment, string username, string encryptedPassword, string command, string ionapiJson, string connectionName, int pollingInterval, int pollingIntervalS3, string context)
        {
            AuthenticationType = authenticationType;
            BaseURL = baseURL;
            Environment = environment;
            Username = username;
            EncryptedPassword = encryptedPassword;
            Command = command;
            IonapiJson = ionapiJson;
            ConnectionName = connectionName;
            PollingInterval = pollingInterval;
            PollingIntervalS3 = pollingIntervalS3;
            Context = context;
        }

        private static string ReadText(XmlElement connection, string tag)
        {
            XmlNode node = connection.SelectSingleNode(XPATH_LN_CONNECTION + tag);
            // InnerText joins all text below the first matching node.
            return node == null ? null : node.InnerText;
        }

        private static int ReadInt(XmlElement connection, string attribute, int defaultValue)
        {
            int value;
            // A missing attribute gives an empty string, which fails to parse: "30" gives 30,
            // while "" or "abc" gives defaultValue.
            return int.TryParse(connection.GetAttribute(attribute), out value) ? value : defaultValue;
        }
    }
}
