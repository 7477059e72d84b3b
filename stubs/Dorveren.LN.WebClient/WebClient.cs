// Stand-in for the maker's LN web client library. It speaks a small HTTP protocol with the LN
// server (stubs/LNServer stands in for that), all under the base URL:
//   POST connect?environment=&command=&context=   -> session id (text)
//   POST execute?library=&function=               XML parameter in -> XML parameter out
//   POST upload                                   bytes -> name of the temp file on the server
//   GET  download?file=                           -> bytes of a temp file
//   POST disconnect
// The session goes in the header X-LN-Session. Credentials: Basic, or a bearer token that
// AuthenticateAsync gets from an OAuth2 token endpoint (password grant).
// Failures: 401/403 -> SecurityException; 404 from execute -> InvalidOperationException with the
// server's "can't load dll ..." text; 500 with a serverError body -> ServerException; any other
// status -> HttpRequestException naming the status code; a call before ConnectAsync ->
// InvalidOperationException("Not connected").
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Dorveren.LN.WebClient.Dll;
using Dorveren.LN.WebClient.Log;
using Newtonsoft.Json.Linq;

namespace Dorveren.LN.WebClient
{
    public class LNWebClient : IDisposable
    {
        private const string SESSION_HEADER = "X-LN-Session";

        private readonly HttpClient http = new HttpClient();
        private readonly string baseUrl;
        private string session;

        public LNWebClient(string baseUrl)
        {
            this.baseUrl = baseUrl.TrimEnd('/') + "/";
        }

        public bool IsConnected
        {
            get { return session != null; }
        }

        public void UseBasicAuthentication(string username, string password)
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        }

        /// <summary>
        /// Gets a bearer token with the resource owner password grant and uses it from then on.
        /// </summary>
        public async Task AuthenticateAsync(string tokenUrl, string clientId, string clientSecret, string username, string password)
        {
            if (string.IsNullOrEmpty(tokenUrl) || string.IsNullOrEmpty(clientId))
                throw new InvalidOperationException("The token endpoint or the client id is missing");
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "password" }, { "client_id", clientId }, { "client_secret", clientSecret },
                { "username", username }, { "password", password }
            });
            HttpResponseMessage response = await http.PostAsync(tokenUrl, form);
            string body = await Check(response);
            string token = (string)JObject.Parse(body)["access_token"];
            if (string.IsNullOrEmpty(token))
                throw new SecurityException("The token endpoint sent no access token");
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public async Task ConnectAsync(string environment, string command, string context)
        {
            if (http.DefaultRequestHeaders.Authorization == null)
                throw new InvalidOperationException("No credentials: BearerToken or Basic authentication is missing");
            string url = string.Format("connect?environment={0}&command={1}&context={2}",
                Uri.EscapeDataString(environment ?? ""), Uri.EscapeDataString(command ?? ""), Uri.EscapeDataString(context ?? ""));
            session = (await Send(HttpMethod.Post, url, null)).Trim();
        }

        public async Task ExecuteAsync(string library, string function, XmlParameter input, XmlParameter output)
        {
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(RootName(input));
                input.WriteXml(writer);
                writer.WriteEndElement();
            }
            string url = string.Format("execute?library={0}&function={1}", Uri.EscapeDataString(library), Uri.EscapeDataString(function));
            string answer = await Send(HttpMethod.Post, url, new StringContent(xml.ToString(), Encoding.UTF8, "application/xml"));
            using (XmlReader reader = XmlReader.Create(new StringReader(answer)))
            {
                reader.MoveToContent();
                output.ReadXml(reader);
            }
        }

        public async Task<string> UploadAsync(Stream input)
        {
            return (await Send(HttpMethod.Post, "upload", new StreamContent(input))).Trim();
        }

        public async Task DownloadAsync(string file, Stream output)
        {
            HttpResponseMessage response = await SendRaw(HttpMethod.Get, "download?file=" + Uri.EscapeDataString(file), null);
            if (!response.IsSuccessStatusCode)
                await Check(response);
            await response.Content.CopyToAsync(output);
        }

        public async Task DisconnectAsync(int timeoutSeconds)
        {
            if (session == null)
                return;
            var disconnect = Send(HttpMethod.Post, "disconnect", null);
            session = null;
            if (await Task.WhenAny(disconnect, Task.Delay(timeoutSeconds * 1000)) == disconnect)
                await disconnect;
        }

        public void Dispose()
        {
            http.Dispose();
        }

        private async Task<string> Send(HttpMethod method, string url, HttpContent content)
        {
            return await Check(await SendRaw(method, url, content));
        }

        private async Task<HttpResponseMessage> SendRaw(HttpMethod method, string url, HttpContent content)
        {
            if (session == null && !url.StartsWith("connect"))
                throw new InvalidOperationException("Not connected");
            HttpRequestMessage request = new HttpRequestMessage(method, baseUrl + url) { Content = content };
            if (session != null)
                request.Headers.Add(SESSION_HEADER, session);
            Trace("{0} {1}", method, url);
            HttpResponseMessage response = await http.SendAsync(request);
            Trace("{0} {1} -> {2}", method, url, (int)response.StatusCode);
            return response;
        }

        private static async Task<string> Check(HttpResponseMessage response)
        {
            string body = await response.Content.ReadAsStringAsync();
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    return body;
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    throw new SecurityException("Unauthorized: " + body);
                case HttpStatusCode.NotFound:
                    if (body.StartsWith("can't load dll"))
                        throw new InvalidOperationException(body);
                    break;
                case HttpStatusCode.InternalServerError:
                    if (body.StartsWith("<serverError"))
                        throw new ServerException((ServerError)new XmlSerializer(typeof(ServerError)).Deserialize(new StringReader(body)));
                    break;
            }
            throw new HttpRequestException(string.Format("Response status code does not indicate success: {0} ({1}). {2}",
                (int)response.StatusCode, response.ReasonPhrase, body).Trim());
        }

        private static string RootName(XmlParameter parameter)
        {
            object[] roots = parameter.GetType().GetCustomAttributes(typeof(XmlRootAttribute), true);
            return roots.Length > 0 ? ((XmlRootAttribute)roots[0]).ElementName : parameter.GetType().Name;
        }

        private static void Trace(string format, params object[] args)
        {
            if (LogManagerFactory.LogManager != null)
                LogManagerFactory.LogManager.Debug(typeof(LNWebClient), string.Format(format, args));
        }
    }

    /// <summary>
    /// An error the LN server reports.
    /// </summary>
    [XmlRoot("serverError")]
    public class ServerError
    {
        [XmlElement("code")]
        public int Code { get; set; }

        [XmlElement("message")]
        public string Message { get; set; }
    }

    public class ServerException : Exception
    {
        public ServerError ServerError { get; private set; }

        public ServerException(ServerError serverError)
            : base(string.Format("Server error {0}: {1}", serverError.Code, serverError.Message))
        {
            ServerError = serverError;
        }
    }
}

namespace Dorveren.LN.WebClient.Dll
{
    /// <summary>
    /// A parameter of a backend library function, written and read as one XML element; the
    /// client writes and reads the element itself, derived classes its content.
    /// </summary>
    public class XmlParameter : IXmlSerializable
    {
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void WriteXml(XmlWriter writer)
        {
        }

        public virtual void ReadXml(XmlReader reader)
        {
        }
    }
}

namespace Dorveren.LN.WebClient.Log
{
    public interface ILogManager
    {
        void Debug(Type source, string message);
    }

    /// <summary>
    /// The web client logs its HTTP calls only when a log manager is set.
    /// </summary>
    public static class LogManagerFactory
    {
        public static ILogManager LogManager { get; set; }
    }

    /// <summary>
    /// Sends the web client's log lines to log4net, beside the program's own.
    /// </summary>
    public class WebClientLogManager : ILogManager
    {
        public void Debug(Type source, string message)
        {
            log4net.LogManager.GetLogger(source).Debug(message);
        }
    }
}
