/*
 * Holds the settings of one LN connection as settable properties: authentication and address data,
 * an encrypted password, a command, ionapi JSON text, a connection name, two polling intervals and
 * a context.
 */
namespace Dorveren.LN.Transfer
{
    public class LNConnectionData
    {
        public string AuthenticationType { get; set; }

        public string BaseURL { get; set; }

        public string Environment { get; set; }

        public string Username { get; set; }

        public string EncryptedPassword { get; set; }

        public string Command { get; set; }

        public string IonapiJson { get; set; }

        public string ConnectionName { get; set; }

        public int PollingInterval { get; set; }

        public int PollingIntervalS3 { get; set; }

        public string Context { get; set; }

        public LNConnectionData()
        {
        }

        /// <summary>
        /// Copies each of the eleven arguments into the property of the same name; the empty
        /// constructor instead leaves strings null and both intervals 0.
        /// </summary>
        public LNConnectionData(string authenticationType, string baseURL, string environment, string username, string encryptedPassword, string command, string ionapiJson, string connectionName, int pollingInterval, int pollingIntervalS3, string context)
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
    }
}
