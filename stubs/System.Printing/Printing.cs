// Stand-in for the Windows print spooler API (System.Printing), which Mono lacks.
// A queue "\\server\queue" is the folder that UNC path names on this machine (\\tmp\lnt\laser1 is
// /tmp/lnt/laser1 on Linux); a queue of the local print server is a folder under the spool root,
// appSetting "printSpoolRoot" (default "spool" under the working directory). A missing folder is
// a queue that does not exist, a file named "offline" or "error" in it sets that status, and each
// job is a file written into the folder.
using System.Configuration;
using System.IO;
using System.Threading;

namespace System.Printing
{
    /// <summary>
    /// The real names and values: the status crosses WCF.
    /// </summary>
    [Flags]
    public enum PrintQueueStatus
    {
        None = 0,
        Paused = 1,
        Error = 2,
        PendingDeletion = 4,
        PaperJam = 8,
        PaperOut = 16,
        ManualFeed = 32,
        PaperProblem = 64,
        Offline = 128,
        IOActive = 256,
        Busy = 512,
        Printing = 1024,
        OutputBinFull = 2048,
        NotAvailable = 4096,
        Waiting = 8192,
        Processing = 16384,
        Initializing = 32768,
        WarmingUp = 65536,
        TonerLow = 131072,
        NoToner = 262144,
        PagePunt = 524288,
        UserIntervention = 1048576,
        OutOfMemory = 2097152,
        DoorOpen = 4194304,
        ServerUnknown = 8388608,
        PowerSave = 16777216
    }

    public enum PrintQueueIndexedProperty
    {
        QueueStatus
    }

    public enum PrintSystemDesiredAccess
    {
        EnumerateServer
    }

    public class PrintServer : IDisposable
    {
        internal string Folder { get; private set; }

        public PrintServer(string path, PrintSystemDesiredAccess desiredAccess)
        {
            Folder = Path.DirectorySeparatorChar == '/' ? "/" + path.TrimStart('\\').Replace('\\', '/') : path;
        }

        protected PrintServer()
        {
            Folder = ConfigurationManager.AppSettings["printSpoolRoot"] ?? "spool";
        }

        public PrintQueue GetPrintQueue(string printQueueName)
        {
            return new PrintQueue(this, printQueueName, new PrintQueueIndexedProperty[0]);
        }

        public void Dispose()
        {
        }
    }

    public class LocalPrintServer : PrintServer
    {
        public LocalPrintServer()
        {
        }
    }

    public class PrintQueue : IDisposable
    {
        private static int jobNumber;

        private readonly string folder;

        public PrintQueue(PrintServer printServer, string printQueueName, PrintQueueIndexedProperty[] propertyFilter)
        {
            folder = Path.Combine(printServer.Folder, Path.DirectorySeparatorChar == '/' ? printQueueName.Replace('\\', '/') : printQueueName);
            if (!Directory.Exists(folder))
                throw new PrintQueueException("Print queue '" + printQueueName + "' does not exist");
        }

        public PrintQueueStatus QueueStatus
        {
            get
            {
                if (File.Exists(Path.Combine(folder, "error")))
                    return PrintQueueStatus.Error;
                if (File.Exists(Path.Combine(folder, "offline")))
                    return PrintQueueStatus.Offline;
                return PrintQueueStatus.None;
            }
        }

        public PrintSystemJobInfo AddJob(string jobName)
        {
            string name = string.Format("{0:yyyyMMddHHmmssfff}-{1}-{2}.prn", DateTime.Now, Interlocked.Increment(ref jobNumber), jobName.Replace(' ', '_'));
            return new PrintSystemJobInfo(new FileStream(Path.Combine(folder, name), FileMode.CreateNew));
        }

        public void Dispose()
        {
        }
    }

    public class PrintSystemJobInfo : IDisposable
    {
        public Stream JobStream { get; private set; }

        internal PrintSystemJobInfo(Stream jobStream)
        {
            JobStream = jobStream;
        }

        public void Dispose()
        {
            JobStream.Dispose();
        }
    }

    public class PrintQueueException : Exception
    {
        public PrintQueueException(string message) : base(message)
        {
        }
    }
}
