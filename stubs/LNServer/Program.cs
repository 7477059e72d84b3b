// Stand-in for the LN application server (an ERP; not rebuilt). It serves the HTTP protocol of
// stubs/Dorveren.LN.WebClient on a loopback port and answers the backend functions the service
// calls, over a data folder that a person can fill and read:
//   appdata/                 the application data tree (paths such as invoices/out/a.pdf)
//   temp/                    the temp area for uploads and downloads; while a file temp/locked
//                            exists, deleting from the download area fails
//   printers.txt             the printers LN knows, one a line: UNC path, then a description
//   printitems/QUEUE/FILE    a print item for the printer or share whose path ends in QUEUE; its
//                            status is in FILE.status ("in.progress", "done" or "failed: reason"),
//                            no status file means new
// Usage: LNServer.exe --port N --data FOLDER --user NAME --password SECRET [--environment NAME]
//        [--client-id ID --client-secret SECRET] [--protocol N] [--no-file-transfer] [--no-download]
// --no-file-transfer leaves out the file transfer library; --no-download refuses downloads from
// the temp area.
// Basic credentials are the user and password; OAuth2 clients get a bearer token from
// POST .../token.oauth2 (password grant with the client and the user as service account keys).
// With --s3 it is an LN on the multi-tenant cloud: see S3.cs.
// Every request is written to standard output.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace LNServer
{
    partial class Program
    {
        const string PRINT_LIBRARY = "ttdllsvcprint";
        const string FILE_TRANSFER_LIBRARY = "ttdllsvcfilexf";

        static readonly Dictionary<string, string> options = new Dictionary<string, string>();
        static readonly ConcurrentDictionary<string, bool> sessions = new ConcurrentDictionary<string, bool>();
        static readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();
        static readonly ConcurrentDictionary<string, string> askedPrinters = new ConcurrentDictionary<string, string>();
        static string appData, temp, printItems, data;

        static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                options[args[i].TrimStart('-')] = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : "true";
            }
            data = Path.GetFullPath(Option("data", "."));
            appData = Directory.CreateDirectory(Path.Combine(data, "appdata")).FullName;
            temp = Directory.CreateDirectory(Path.Combine(data, "temp")).FullName;
            printItems = Directory.CreateDirectory(Path.Combine(data, "printitems")).FullName;

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Option("port", "8312")));
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", Option("port", "8312")));
            listener.Start();
            if (Option("s3") != null)
            {
                StartS3();
            }
            Console.WriteLine("LN server stand-in listening on port {0}, data in {1}", Option("port", "8312"), data);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        static string Option(string name, string defaultValue = null)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : defaultValue;
        }

        static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string call = request.Url.AbsolutePath.Substring(request.Url.AbsolutePath.LastIndexOf('/') + 1);
            int status = 200;
            byte[] answer;
            try
            {
                answer = Answer(call, request, ref status);
            }
            catch (Exception ex)
            {
                status = 500;
                answer = Encoding.UTF8.GetBytes(ex.ToString());
            }
            Console.WriteLine("{0} {1} {2} -> {3}", request.HttpMethod, call, request.Url.Query, status);
            try
            {
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Answer not sent: {0}", ex.Message);
            }
        }

        static byte[] Answer(string call, HttpListenerRequest request, ref int status)
        {
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            if (call == "token.oauth2")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                if (form["client_id"] != Option("client-id") || form["client_secret"] != Option("client-secret")
                    || form["username"] != Option("user") || form["password"] != Option("password"))
                {
                    // A failed grant gets status 401 and the bare text invalid_grant here. An
                    // OAuth2 server answers such a grant with 400 and a JSON object whose error
                    // member holds the code.
                    status = 401;
                    return Text("invalid_grant");
                }
                string token = Guid.NewGuid().ToString("N");
                // Tokens are never removed, so in this stub a token stays valid past the 7200
                // seconds that expires_in announces.
                tokens[token] = true;
                return Text("{\"access_token\":\"" + token + "\",\"token_type\":\"Bearer\",\"expires_in\":7200}");
            }
            if (!Authorized(request.Headers["Authorization"]))
            {
                status = 401;
                return Text("Invalid credentials");
            }
            if (call == "connect")
            {
                if (Option("environment") != null && query["environment"] != Option("environment"))
                {
                    status = 500;
                    return ServerError(1, "Unknown environment '" + query["environment"] + "'");
                }
                string session = Guid.NewGuid().ToString("N");
                sessions[session] = true;
                return Text(session);
            }
            string sessionId = request.Headers["X-LN-Session"];
            bool known;
            if (sessionId == null || !sessions.TryGetValue(sessionId, out known))
            {
                status = 500;
                return ServerError(2, "The session is already closed");
            }
            switch (call)
            {
                case "disconnect":
                    sessions.TryRemove(sessionId, out known);
                    return Text("");
                case "upload":
                    string name = Guid.NewGuid().ToString("N");
                    using (FileStream file = File.Create(Path.Combine(temp, name)))
                        request.InputStream.CopyTo(file);
                    return Text(name);
                case "download":
                    string path = Path.Combine(temp, query["file"]);
                    if (!File.Exists(path) || Option("no-download") != null)
                    {
                        status = 500;
                        return ServerError(3, "Cannot download temp file " + query["file"]);
                    }
                    return File.ReadAllBytes(path);
                case "execute":
                    XElement input = XElement.Load(request.InputStream).Elements().First();
                    string library = query["library"], function = query["function"];
                    XElement output = Execute(library, function, input);
                    if (output == null)
                    {
                        status = 404;
                        return Text("can't load dll '" + library + "' (function " + function + ")");
                    }
                    return Encoding.UTF8.GetBytes(new XElement("callResult", output).ToString(SaveOptions.DisableFormatting));
            }
            status = 404;
            return Text("Unknown call " + call);
        }

        static byte[] Text(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        static byte[] ServerError(int code, string message)
        {
            return Text(new XElement("serverError", new XElement("code", code), new XElement("message", message)).ToString(SaveOptions.DisableFormatting));
        }

        static bool Authorized(string header)
        {
            if (header == null)
                return false;
            if (header.StartsWith("Bearer "))
                return tokens.ContainsKey(header.Substring(7));
            string basic = Option("user") + ":" + Option("password");
            return header == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(basic));
        }

        /// <summary>
        /// The answer element, with an errormessage when the function fails; null for an unknown
        /// library or function.
        /// </summary>
        static XElement Execute(string library, string function, XElement input)
        {
            XElement output = new XElement(function + "Response");
            Func<XElement, XElement, object> handler;
            if (library == FILE_TRANSFER_LIBRARY && Option("no-file-transfer") == null)
                FileTransferFunctions.TryGetValue(function, out handler);
            else if (library == PRINT_LIBRARY)
                PrintFunctions.TryGetValue(function, out handler);
            else
                handler = null;
            if (handler == null)
                return null;
            try
            {
                handler(input, output);
            }
            catch (Exception ex)
            {
                output.Add(new XElement("errormessage", ex.Message));
            }
            return output;
        }

        static readonly Dictionary<string, Func<XElement, XElement, object>> PrintFunctions = new Dictionary<string, Func<XElement, XElement, object>>
        {
            { "getBackendInfo", (i, o) => { o.Add(BackendInfo()); return null; } },
            { "getPrinters", (i, o) => { o.Add(new XElement("printerList", Printers().Select(p => new XElement("printer", new XElement("id", p.Key), new XElement("desc", p.Value))))); return null; } },
            { "uploadPrinters", (i, o) => { File.WriteAllLines(Path.Combine(data, "printers.txt"), i.Descendants("printer").Select(p => ((string)p.Element("id") + " " + (string)p.Element("desc")).Trim())); return null; } },
            { "getPrintItemsInfo", (i, o) => { foreach (XElement p in i.Descendants("id")) askedPrinters[Queue(p.Value)] = p.Value; o.Add(new XElement("printItems", i.Descendants("id").SelectMany(p => Items().Where(item => item.Queue == Queue(p.Value) && item.Status == "new")).Select(item => item.Info(item.Name, "lnItemInfo")))); return null; } },
            { "getPrintItemFilename", (i, o) => { PrintItem item = FindItem(i); string copy = Guid.NewGuid().ToString("N"); File.Copy(item.File, Path.Combine(temp, copy)); o.Add(item.Info(copy)); return null; } },
            { "getPrintItemContent", (i, o) => { PrintItem item = FindItem(i); XElement info = item.Info(item.Name); info.Add(new XElement("content", Convert.ToBase64String(File.ReadAllBytes(item.File)))); o.Add(info); return null; } },
            { "changePrintItemStatus", (i, o) => { PrintItem item = FindItem(i); string reason = (string)i.Element("printItem").Element("failureReason"); File.WriteAllText(item.File + ".status", (string)i.Element("printItem").Element("status") + (reason != null ? ": " + reason : "")); return null; } },
            { "getFederationToken", (i, o) => { o.Add(FederationToken()); return null; } },
            { "getTenantData", (i, o) => { o.Add(TenantData()); return null; } },
            { "destroyTempFile", (i, o) => { File.Delete(Path.Combine(temp, (string)i.Element("filename"))); return null; } },
        };

        static readonly Dictionary<string, Func<XElement, XElement, object>> FileTransferFunctions = new Dictionary<string, Func<XElement, XElement, object>>
        {
            { "listAppDataFiles", (i, o) => { o.Add(ListFiles(AppData((string)i.Element("parent")), i.Elements("exclude").Select(e => e.Value).ToList()).Select(f => new XElement("file", f))); return null; } },
            { "listAppDataFolders", (i, o) => { o.Add(new DirectoryInfo(ExistingFolder((string)i.Element("parent"))).GetDirectories().Select(d => new XElement("folder", d.Name))); return null; } },
            { "checkAppDataFolder", (i, o) => { string folder = AppData((string)i.Element("path")); bool exists = Directory.Exists(folder); o.Add(new XElement("exists", exists ? 1 : 0), new XElement("writable", exists && Writable(folder) ? 1 : 0)); return null; } },
            { "createAppDataFolder", (i, o) => Directory.CreateDirectory(AppData((string)i.Element("path"))) },
            { "copyAppDataFileToDownload", (i, o) => { string copy = Guid.NewGuid().ToString("N"); File.Copy(ExistingFile((string)i.Element("file")), Path.Combine(temp, copy)); o.Add(new XElement("file", copy)); return null; } },
            { "deleteFileFromDownload", (i, o) => { string file = Path.Combine(temp, (string)i.Element("file")); if (File.Exists(Path.Combine(temp, "locked"))) throw new IOException("Temp file " + (string)i.Element("file") + " is in use"); File.Delete(file); return null; } },
            { "moveDownloadToAppDataArchive", (i, o) => { Move(ExistingFile((string)i.Element("src")), (string)i.Element("target") == null ? null : AppData((string)i.Element("target")), false); return null; } },
            { "copyAppDataFileToS3", (i, o) => { CopyToTempBucket((string)i.Element("file")); return null; } },
            { "moveS3ToAppDataFolder", (i, o) => { MoveFromTempBucket((string)i.Element("file"), (string)i.Element("rename") == "1"); return null; } },
            { "moveDownloadToS3Archive", (i, o) => { ArchiveInS3((string)i.Element("src"), (string)i.Element("target")); return null; } },
            { "moveUploadToAppDataFolder", (i, o) => { Move(Path.Combine(temp, (string)i.Element("src")), AppData((string)i.Element("target")), (string)i.Element("rename") == "1"); return null; } },
        };

        static string AppData(string path)
        {
            return Path.Combine(appData, (path ?? "").Replace('\\', '/').TrimStart('/'));
        }

        static string ExistingFolder(string path)
        {
            string folder = AppData(path);
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("Folder " + path + " does not exist");
            return folder;
        }

        static string ExistingFile(string path)
        {
            string file = AppData(path);
            if (!File.Exists(file))
                throw new FileNotFoundException("File " + path + " does not exist");
            return file;
        }

        /// <summary>
        /// Paths relative to the folder, with '/', of all files below it but those under the
        /// excluded subfolders.
        /// </summary>
        static IEnumerable<string> ListFiles(string folder, List<string> excludes)
        {
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("Folder " + folder.Substring(appData.Length) + " does not exist");
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(folder.TrimEnd('/').Length + 1))
                .Where(f => !excludes.Any(e => f.StartsWith(e.TrimEnd('/') + "/")))
                .OrderBy(f => f);
        }

        static bool Writable(string folder)
        {
            try
            {
                string probe = Path.Combine(folder, ".probe" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves source to target, or deletes it when target is null. An existing target is
        /// replaced, or with rename kept while the file gets the name "name(n).ext".
        /// </summary>
        static void Move(string source, string target, bool rename)
        {
            if (target == null)
            {
                File.Delete(source);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string candidate = target;
            for (int n = 1; File.Exists(candidate) && rename; n++)
                candidate = Path.Combine(Path.GetDirectoryName(target), Path.GetFileNameWithoutExtension(target) + "(" + n + ")" + Path.GetExtension(target));
            if (File.Exists(candidate))
                File.Delete(candidate);
            File.Move(source, candidate);
        }

        static Dictionary<string, string> Printers()
        {
            string file = Path.Combine(data, "printers.txt");
            Dictionary<string, string> printers = new Dictionary<string, string>();
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file).Where(l => l.Trim().Length > 0))
                {
                    string[] parts = line.Trim().Split(new[] { ' ', '\t' }, 2);
                    printers[parts[0]] = parts.Length > 1 ? parts[1].Trim() : "";
                }
            }
            return printers;
        }

        class PrintItem
        {
            public string File, Name, Queue, Printer, Status;
            public int CreationDate, Sequence;

            public XElement Info(string filename, string element = "printItem")
            {
                return new XElement(element,
                    new XElement("id", new XElement("creationdate", CreationDate), new XElement("sequence", Sequence)),
                    new XElement("printer", Printer), new XElement("filename", filename),
                    new XElement("originalFilename", Name), new XElement("status", Status));
            }
        }

        static string Queue(string printer)
        {
            return printer.Substring(printer.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        /// <summary>
        /// All print items; the printer of a queue is the one last asked for, else the one in
        /// printers.txt. The id is the file's modification time in seconds since 1970 and its
        /// rank among the items of that same second.
        /// </summary>
        static List<PrintItem> Items()
        {
            Dictionary<string, string> printerByQueue = new Dictionary<string, string>();
            foreach (string printer in Printers().Keys)
                printerByQueue[Queue(printer)] = printer;
            foreach (var asked in askedPrinters)
                printerByQueue[asked.Key] = asked.Value;
            List<PrintItem> items = new List<PrintItem>();
            foreach (string queue in Directory.GetDirectories(printItems).OrderBy(q => q))
            {
                string queueName = Path.GetFileName(queue);
                foreach (string file in Directory.GetFiles(queue).Where(f => !f.EndsWith(".status")).OrderBy(f => f))
                {
                    string status = System.IO.File.Exists(file + ".status") ? System.IO.File.ReadAllText(file + ".status").Trim() : "new";
                    items.Add(new PrintItem
                    {
                        File = file,
                        Name = Path.GetFileName(file),
                        Queue = queueName,
                        Printer = printerByQueue.ContainsKey(queueName) ? printerByQueue[queueName] : null,
                        Status = status.Split(':')[0],
                        CreationDate = (int)(System.IO.File.GetLastWriteTimeUtc(file) - new DateTime(1970, 1, 1)).TotalSeconds
                    });
                }
            }
            foreach (var sameSecond in items.GroupBy(item => item.CreationDate))
            {
                int sequence = 1;
                foreach (PrintItem item in sameSecond)
                    item.Sequence = sequence++;
            }
            return items;
        }

        static PrintItem FindItem(XElement input)
        {
            XElement id = input.Element("printItem").Element("id");
            PrintItem item = Items().FirstOrDefault(i => i.CreationDate == (int)id.Element("creationdate") && i.Sequence == (int)id.Element("sequence"));
            if (item == null)
                throw new FileNotFoundException("No print item " + (int)id.Element("creationdate") + ":" + (int)id.Element("sequence"));
            return item;
        }
    }
}
