using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dorveren.LN.Transfer.Utils;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Dll;
using Newtonsoft.Json.Linq;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// One session with the LN server through the web client. The connection opens on first use
    /// and again after a failure that needs a new client or session; every web call waits for
    /// the monitor's cool-down first and reports its outcome to the monitor.
    /// </summary>
    public class LNConnection
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(LNConnection));

        private readonly LNConnectionMonitor monitor;
        private readonly SemaphoreSlim openLock = new SemaphoreSlim(1, 1);
        private LNWebClient client;

        public LNConnectionParameters ConnectionParameters { get; private set; }

        public LNConnection(LNConnectionParameters connectionParameters)
        {
            ConnectionParameters = connectionParameters;
            monitor = new LNConnectionMonitor(this);
        }

        /// <summary>
        /// True while the monitor holds back calls after a failure.
        /// </summary>
        public bool InCooldown()
        {
            return monitor.InCooldown();
        }

        public async Task OpenConnectionAsync()
        {
            // The cool-down is waited out before the lock, so CloseConnection never waits for it.
            await monitor.CheckCooldown();
            await openLock.WaitAsync();
            try
            {
                if (client != null && client.IsConnected && !monitor.NeedsInitialization && !monitor.NeedsClose)
                {
                    return;
                }
                CloseClient(30);

                log.DebugFormat(ConnectionParameters.ConnectionName, "Opening connection to LN environment '{0}'", ConnectionParameters.Environment);
                LNWebClient newClient = null;
                await Call(CallType.AUTHENTICATE, async () => newClient = await AuthenticateAsync());
                await Call(CallType.CONNECT, () => newClient.ConnectAsync(ConnectionParameters.Environment, ConnectionParameters.Command, ConnectionParameters.Context));
                client = newClient;
                log.DebugFormat(ConnectionParameters.ConnectionName, "Connection to LN environment '{0}' is open", ConnectionParameters.Environment);
            }
            finally
            {
                openLock.Release();
            }
        }

        /// <summary>
        /// Runs a function of a backend library; output receives the answer.
        /// </summary>
        public async Task ExecuteAsync(string library, string function, XmlParameter input, XmlParameter output)
        {
            await OpenConnectionAsync();
            await Call(CallType.EXECUTE, () => client.ExecuteAsync(library, function, input, output));
        }

        public async Task DownloadToStreamAsync(string remoteFile, Stream output)
        {
            await OpenConnectionAsync();
            await Call(CallType.EXECUTE, () => client.DownloadAsync(remoteFile, output));
        }

        /// <summary>
        /// Returns the name of the temp file on the server that holds the uploaded bytes.
        /// </summary>
        public async Task<string> UploadFromStreamAsync(Stream input)
        {
            await OpenConnectionAsync();
            string tempFile = null;
            await Call(CallType.EXECUTE, async () => tempFile = await client.UploadAsync(input));
            return tempFile;
        }

        /// <summary>
        /// Ends the session, waiting at most timeout seconds for the server. The next call opens
        /// a new one.
        /// </summary>
        public void CloseConnection(int timeout)
        {
            openLock.Wait();
            try
            {
                CloseClient(timeout);
            }
            finally
            {
                openLock.Release();
            }
        }

        private void CloseClient(int timeout)
        {
            if (client == null)
            {
                return;
            }
            try
            {
                if (client.IsConnected)
                {
                    log.DebugFormat(ConnectionParameters.ConnectionName, "Closing connection to LN environment '{0}'", ConnectionParameters.Environment);
                    client.DisconnectAsync(timeout).Wait();
                    monitor.RegisterSuccess();
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat(ConnectionParameters.ConnectionName, "Closing the connection failed: {0}", ex.GetAllMessages());
                monitor.RegisterException(ex.GetBaseException(), CallType.DISCONNECT);
            }
            finally
            {
                client.Dispose();
                client = null;
            }
        }

        /// <summary>
        /// Basic sends username and password with every call; OAuth2 first gets a bearer token
        /// from the token endpoint of the ionapi JSON (pu + ot) with the client (ci, cs) and the
        /// service account keys (saak, sask). The server is the ionapi's iu/ti when given.
        /// </summary>
        private async Task<LNWebClient> AuthenticateAsync()
        {
            if (Constants.AUTHENTICATION_TYPE_OAUTH2.Equals(ConnectionParameters.AuthenticationType))
            {
                if (string.IsNullOrEmpty(ConnectionParameters.IonapiJson))
                {
                    throw new InvalidOperationException("The ionapi settings are missing");
                }
                JObject ionapi = JObject.Parse(ConnectionParameters.IonapiJson);
                string iu = (string)ionapi["iu"];
                string url = string.IsNullOrEmpty(iu) ? ConnectionParameters.BaseURL : iu.TrimEnd('/') + "/" + (string)ionapi["ti"];
                LNWebClient oauthClient = new LNWebClient(url);
                await oauthClient.AuthenticateAsync((string)ionapi["pu"] + (string)ionapi["ot"], (string)ionapi["ci"], (string)ionapi["cs"], (string)ionapi["saak"], (string)ionapi["sask"]);
                monitor.RegisterTokenObtained();
                return oauthClient;
            }

            LNWebClient basicClient = new LNWebClient(ConnectionParameters.BaseURL);
            basicClient.UseBasicAuthentication(ConnectionParameters.Username, ConnectionParameters.Password);
            return basicClient;
        }

        private async Task Call(CallType callType, Func<Task> call)
        {
            await monitor.CheckCooldown();
            try
            {
                await call();
                monitor.RegisterSuccess();
            }
            catch (Exception ex)
            {
                monitor.RegisterException(ex.GetBaseException(), callType);
                throw;
            }
        }
    }
}
