/*
 * Central constants for the configuration file's location, its XML tag and attribute names,
 * interval defaults and limits, and service naming, plus MinimumPollingInterval, which picks the
 * lower polling bound from the tenant named in ionapi credentials.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

namespace Dorveren.LN.Transfer
{
    public class Constants
    {
        public const int PROTOCOL_VERSION = 3;

        /// <summary>
        /// Relative path; Configuration combines it with the executing assembly's directory unless
        /// the configFilePath app setting overrides it.
        /// </summary>
        public const string CONFIG_FILE_NAME = @"config\LNTransferConfig.xml";
        /// <summary>
        /// Root element name; Configuration creates it for an empty document and GetXml injects
        /// host and id attributes after it.
        /// </summary>
        public const string TAG_ROOT = "cloudPrinting";
        public const string TAG_CONNECTION = "connection";
        public const string TAG_ITEMRETRIEVER = "itemRetriever";
        public const string TAG_PRINTER = "printer";
        public const string TAG_FILESHARE = "fileShare";
        public const string TAG_ITEMPRINTER = "itemPrinter";

        public const string TAG_LN_CONNECTION = "lnConnection";
        public const string TAG_LN_AUTHENTICATION_TYPE = "authenticationType";
        public const string TAG_LN_USERNAME = "username";
        public const string TAG_LN_PASSWORD = "password";
        public const string TAG_LN_BASE_URL = "baseURL";
        public const string TAG_LN_ENVIRONMENT = "environment";
        public const string TAG_LN_COMMAND = "command";
        public const string TAG_LN_IONAPI_JSON = "ionapiJson";
        public const string TAG_LN_IONAPI_JSON_X = "ionapiJsonX";
        public const string TAG_LN_IONAPI_FILE = "ionapiFile";

        public const string TAG_SAVE = "SaveConfig";
        public const string TAG_REVERT = "Revert";

        public const string TAG_DOWNLOAD_FOLDER = "downloadFolder";
        public const string TAG_UPLOAD_FOLDER = "uploadFolder";
        public const string TAG_SOURCE = "source";
        public const string TAG_TARGET = "target";
        public const string TAG_ARCHIVE = "archive";
        public const string TAG_FILTER = "filter";

        public const string ATTR_NAME = "name";
        public const string ATTR_CONTEXT = "context";
        public const string ATTR_PATH = "path";
        public const string ATTR_OVERWRITE_EXISTING = "overwriteExisting";

        public const string ATTR_COMMAND = "command";
        public const string ATTR_COMMAND_TIMEOUT = "commandTimeout";
        public const string ATTR_COMMAND_SINGLE_MODE = "singleMode";
        public const string ATTR_DELETE_FILE_AFTER_COMMAND = "deleteFileAfterCommand";

        public const string ATTR_TYPE = "type";
        public const string ATTR_ENABLED = "enabled";
        public const string ATTR_ALL_PRINTERS = "allPrinters";
        public const string ATTR_POLLING_INTERVAL = "pollingInterval";
        public const string ATTR_POLLING_INTERVAL_S3 = "pollingIntervalS3";
        public const string ATTR_KEEP_OPEN = "keepOpen";
        public const string ATTR_ARCHIVE = "archive";
        public const string ATTR_OVERWRITE = "overwrite";
        public const string ATTR_STORAGE = "storage";
        public const string ATTR_REGEX = "regex";
        public const string ATTR_CASESENSITIVE = "casesensitive";

        /// <summary>
        /// Root attributes used by Configuration: ClearRestart sets needRestart to "false", and
        /// NeverS3 is true only for the exact value "true".
        /// </summary>
        public const string ATTR_NEED_RESTART = "needRestart";
        public const string ATTR_NEVER_S3 = "neverS3";

        public static readonly TimeSpan MAX_BACKENDINFO_AGE = TimeSpan.FromHours(1);

        public const string APPLICATION_NAME = "DorverenLNTransfer";

        public const string KEY_CONFIG_FILE_PATH = "configFilePath";

        public const string SERVICE_NAME = "DorverenLNTransfer";
        public const int ICON_INDEX_PRINTER = 2;
        public const int ICON_INDEX_FILESHARE = 5;
        public const int ICON_INDEX_DOWNLOAD_FOLDER = 6;
        public const int ICON_INDEX_UPLOAD_FOLDER = 7;

        public const string AUTHENTICATION_TYPE_BASIC = "Basic";
        public const string AUTHENTICATION_TYPE_OAUTH2 = "OAuth2";

        public const string REGISTRY_KEY = "{6AE47092-4BD5-4D50-B2E9-0D5966D7B18E}";

        /// <summary>
        /// Subfolder beside a file share's files where PostProcessJob copies files whose command
        /// failed; copies of the same file name overwrite each other.
        /// </summary>
        public const string FAILURES_FOLDER = "failures";

        public const int KEEP_OPEN_THRESHOLD = 300;

        public const int DEFAULT_INTERVAL = 60;
        public const int DEFAULT_INTERVAL_S3 = 5;

        public const int MINIMUM_INTERVAL = 5;
        public const int MINIMUM_INTERVAL_NON_PRD = 30;

        /// <summary>
        /// Deserializes the ionapi JSON into a dictionary and reads the "ti" entry as the tenant; a
        /// parse error, a missing key or a non-string value leaves the tenant empty.
        /// </summary>
        public static int MinimumPollingInterval(string ionapiJson)
        {
            string tenant = string.Empty;
            if (!string.IsNullOrEmpty(ionapiJson))
            {
                try
                {
                    JavaScriptSerializer jss = new JavaScriptSerializer();
                    Dictionary<string, object> credentials = jss.Deserialize<Dictionary<string, object>>(ionapiJson);
                    object tenantValue = null;
                    if (credentials.TryGetValue("ti", out tenantValue))
                        tenant = tenantValue as string;
                }
                catch
                {
                }
            }

            // An empty tenant, the tenant "dorveren" and any tenant ending in "_PRD" get
            // MINIMUM_INTERVAL (5), and every other tenant gets MINIMUM_INTERVAL_NON_PRD (30);
            // comparisons are case-sensitive, so "X_PRD" gives 5 but "X_prd" and "X_TST" give 30.
            if (string.IsNullOrEmpty(tenant))
                return MINIMUM_INTERVAL;
            if (tenant.Equals("dorveren"))
                return MINIMUM_INTERVAL;
            if (tenant.EndsWith("_PRD"))
                return MINIMUM_INTERVAL;
            return MINIMUM_INTERVAL_NON_PRD;
        }
    }
}
