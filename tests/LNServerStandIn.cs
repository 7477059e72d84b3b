using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dorveren.LN.Transfer.Tests
{
    /// <summary>
    /// The LN server stand-in (stubs/LNServer) in a process of its own, over a new data folder.
    /// </summary>
    class LNServerStandIn : IDisposable
    {
        public const string USER = "lnuser";
        public const string PASSWORD = "secret";
        /// <summary>
        /// PASSWORD as PasswordEncryption stores it.
        /// </summary>
        public const string ENCRYPTED_PASSWORD = "04F8C876F86772BAFF53816385E5DD7B";

        private static int nextPort = 8391;
        private readonly Process process;
        /// <summary>
        /// Written by the output event handler on another thread, so every access takes a lock on
        /// the list itself.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        public string Data { get; private set; }
        public string Arguments { get; private set; }
        public string Url { get; private set; }

        public LNServerStandIn(string extraArguments = "")
        {
            Data = TestSupport.NewFolder();
            int port = nextPort++;
            Url = "http://localhost:" + port + "/";
            Arguments = extraArguments;
            string exe = Path.Combine(TestSupport.BinFolder, "..", "..", "bin", "LNServer.exe");
            process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} --data \"{2}\" --user {3} --password {4} --environment test --client-id cid --client-secret csecret {5}", exe, port, Data, USER, PASSWORD, extraArguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The handler is attached before BeginOutputReadLine so no early line is missed; a
            // null Data marks the end of the stream and is not stored.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            if (!WaitFor("listening", 20))
                throw new InvalidOperationException("The LN server stand-in did not start");
        }

        public string[] Lines
        {
            // Returns a copy taken under the lock, so callers can enumerate it while new lines
            // keep arriving.
            get { lock (lines) return lines.ToArray(); }
        }

        public bool WaitFor(string text, int seconds)
        {
            // Polls every 100 ms until the deadline; any line seen so far counts, so waiting again
            // for a text that already appeared returns true at once, and it returns false only
            // after the full time without a match.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (Lines.Any(l => l.Contains(text)))
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// A file in the application data tree.
        /// </summary>
        public string AppData(string path)
        {
            string file = Path.Combine(Data, "appdata", path);
            // Creates the parent folders so callers can write the returned path straight away, as
            // in AppData("in/a.pdf").
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }

        public LNConnectionData ConnectionData(string password = ENCRYPTED_PASSWORD, string environment = "test", string name = "Q")
        {
            return new LNConnectionData("Basic", Url, environment, USER, password, null, null, name, 60, 5, "");
        }

        /// <summary>
        /// A connection element for the service's config file.
        /// </summary>
        public string Connection(string name, string attributes, string content)
        {
            // The attributes string goes in verbatim after the name, and content goes after the
            // itemRetriever element, so callers add printer, fileShare or folder elements there.
            return string.Format("<connection name='{0}' {1}><itemRetriever><lnConnection><authenticationType>Basic</authenticationType>" +
                "<username>{2}</username><password>{3}</password><baseURL>{4}</baseURL><environment>test</environment></lnConnection></itemRetriever>{5}</connection>",
                name, attributes, USER, ENCRYPTED_PASSWORD, Url, content);
        }

        public void Dispose()
        {
            // Waiting after Kill means the process has ended when Dispose returns.
            process.Kill();
            process.WaitForExit();
        }
    }
}
