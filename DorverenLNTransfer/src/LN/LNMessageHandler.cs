using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// Sends requests to the backend libraries of LN over one connection. A request goes out
    /// wrapped in a CallInfo and its answer comes back in a CallResult; the function called is
    /// the request's XML name without "Request", e.g. getBackendInfo.
    /// </summary>
    public class LNMessageHandler : IDisposable
    {
        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(LNMessageHandler));

        /// <summary>
        /// Library for the print items, printers, backend info and S3 tokens.
        /// </summary>
        public const string PRINT_LIBRARY = "ttdllsvcprint";

        /// <summary>
        /// Library for the application data and temp files.
        /// </summary>
        public const string FILE_TRANSFER_LIBRARY = "ttdllsvcfilexf";

        private static readonly XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });

        private readonly object backendInfoLock = new object();
        private BackendInfo backendInfo;
        private DateTime backendInfoTime;
        private bool disposed;

        /// <summary>
        /// No namespace declarations, so the elements go out unqualified.
        /// </summary>
        public static XmlSerializerNamespaces Namespaces
        {
            get { return namespaces; }
        }

        public LNConnection Connection { get; private set; }

        public LNMessageHandler(XmlNode connectionConfig)
            : this(new LNConnection(new LNConnectionParameters(connectionConfig)))
        {
        }

        public LNMessageHandler(LNConnection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// Asked from LN, with the configuration of this installation, and kept for
        /// Constants.MAX_BACKENDINFO_AGE. When LN cannot answer, or the connection is cooling
        /// down after a failure, the last info (at first a default: protocol 0, no S3) is returned
        /// and LN is asked again on a later read.
        /// </summary>
        public BackendInfo BackendInfo
        {
            get
            {
                lock (backendInfoLock)
                {
                    if ((backendInfo == null || DateTime.Now - backendInfoTime > Constants.MAX_BACKENDINFO_AGE) && !Connection.InCooldown())
                    {
                        try
                        {
                            GetBackendInfoRequest request = new GetBackendInfoRequest();
                            request.configuration = Configuration.Instance.GetXml();
                            // Run on the thread pool, so no caller's context is needed to finish.
                            GetBackendInfoResponse response = Task.Run(() => SendMessageAsync<GetBackendInfoRequest, GetBackendInfoResponse>(request)).Result;
                            if (response.backendInfo == null)
                            {
                                throw new InvalidOperationException(response.ErrorMessage ?? "No backend info in the response");
                            }
                            backendInfo = response.backendInfo;
                            backendInfoTime = DateTime.Now;
                            log.DebugFormat(Connection.ConnectionParameters.ConnectionName, "Backend supports protocol {0}, MT cloud: {1}", backendInfo.ProtocolVersion, backendInfo.IsMTCloud);
                        }
                        catch (Exception ex)
                        {
                            log.ErrorFormat(Connection.ConnectionParameters.ConnectionName, "Could not get the backend info: {0}", ex.GetAllMessages());
                        }
                    }
                    return backendInfo ?? new BackendInfo();
                }
            }
        }

        public Task<V> SendMessageAsync<T, V>(T request) where T : LNRequest where V : LNResponse
        {
            return SendAsync<T, V>(PRINT_LIBRARY, request);
        }

        public Task<V> SendFileTransferMessageAsync<T, V>(T request) where T : LNRequest where V : LNResponse
        {
            return SendAsync<T, V>(FILE_TRANSFER_LIBRARY, request);
        }

        /// <summary>
        /// The whole file is read into memory; the stream starts at its beginning.
        /// </summary>
        public async Task<Stream> DownloadFromServerAsync(string file)
        {
            MemoryStream stream = new MemoryStream();
            await Connection.DownloadToStreamAsync(file, stream);
            stream.Position = 0;
            return stream;
        }

        public Task CloseConnectionAsync(CancellationToken ct = default)
        {
            return Task.Run(() => Connection.CloseConnection(30), ct);
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                Connection.CloseConnection(30);
            }
        }

        private async Task<V> SendAsync<T, V>(string library, T request) where T : LNRequest where V : LNResponse
        {
            string function = ((XmlTypeAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(XmlTypeAttribute))).TypeName;
            function = function.Substring(0, function.Length - "Request".Length);
            log.DebugFormat(Connection.ConnectionParameters.ConnectionName, "Calling {0}.{1}", library, function);

            CallResult<V> result = new CallResult<V>();
            await Connection.ExecuteAsync(library, function, new CallInfo<T>(request), result);
            return result.Value;
        }
    }
}
