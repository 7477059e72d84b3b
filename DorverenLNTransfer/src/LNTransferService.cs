using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceProcess;
using Dorveren.LN.Transfer.Utils;
using Dorveren.LN.WebClient.Log;

namespace Dorveren.LN.Transfer
{
    /// <summary>
    /// The Windows Service 'Dorveren LN Transfer'.
    /// </summary>
    public class LNTransferService : ServiceBase
    {
        private LNTransferAgent agent;
        private ServiceHost queryServiceHost;
        /// <summary>
        /// Custom service command codes start at 128; lower codes are reserved for the system.
        /// </summary>
        public const int RELOAD_COMMAND = 128;
        private IContainer components;

        public static string VersionString { get; private set; }
        private static readonly SecureLogger log;

        /// <summary>
        /// Setting logWebClient to a positive integer sends logging through the web client log
        /// manager; it must be set before any logger is used.
        /// </summary>
        static LNTransferService()
        {
            log = SecureLogManager.GetLogger(typeof(LNTransferService));

            int weblogger;
            if (Int32.TryParse(System.Configuration.ConfigurationManager.AppSettings["logWebClient"], out weblogger) && weblogger > 0)
            {
                LogManagerFactory.LogManager = new WebClientLogManager();
            }

            VersionString = "unknown";
            try
            {
                // When the file version cannot be read, the version stays "unknown" so that
                // starting the service never fails over it.
                VersionString = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch
            { }
        }
       
        public LNTransferService()
        {
            LogVersion();
            log.Info(null, "Initializing LNTransferService");
            InitializeComponent();
            agent = LNTransferAgent.Instance();

            // Support the following:
            // Transport-Level Security: Leverage a secure transport protocol such as HTTPS or Transmission Control Protocol (TCP) with security enabled to guarantees the integrity and confidentiality of the service while also authenticating it.
            // SSL/TLS version 1.0 is not considered secure as it uses deprecated algorithms. This constraint has been addressed by using more advanced versions of SSL.
            // I.e. SSL 3.0, TLS 1.0 sre deprecated. TLS 1.1, TLS 1.2 are required.
            //https://docs.microsoft.com/en-us/windows/desktop/secauthn/transport-layer-security
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12; 
        }

        protected override void OnStart(string[] args)
        {
            log.Info(null, "Starting LNTransferService");
            // Closes a host left over from an earlier start before opening a new one.
            if (queryServiceHost != null)
            {
                queryServiceHost.Close();
            }

            queryServiceHost = new ServiceHost(typeof(QueryService));
            queryServiceHost.Open();

            // The query endpoint is opened before the agent starts.
            agent.Start();
        }

        protected override void OnStop()
        {
            log.Info(null, "Stopping LNTransferService");

            if (queryServiceHost != null)
            {
                queryServiceHost.Close();
                queryServiceHost = null;
            }

            agent.Stop();
        }

        protected override void OnCustomCommand(int command)
        {
            if (command == RELOAD_COMMAND)
            {
                log.Info(null, "Reloading settings of LNTransferService");
                agent.Reload();
            }
        }

        private void LogVersion()
        {
            string msg = $"Version: {VersionString}";
            log.AlwaysLog(null, msg);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                if (queryServiceHost != null)
                {
                    queryServiceHost.Close();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "DorverenLNTransfer";
        }
    }
}
