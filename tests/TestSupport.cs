using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorveren.LN.Transfer.Tests
{
    /// <summary>
    /// Shared by the tests: the service's log in memory, and the config file the service reads.
    /// </summary>
    static class TestSupport
    {
        private static readonly MemoryAppender memory = CreateLog();

        public static string BinFolder
        {
            get { return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath); }
        }

        private static MemoryAppender CreateLog()
        {
            MemoryAppender appender = new MemoryAppender();
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(LNTransferService).Assembly);
            BasicConfigurator.Configure(hierarchy, appender);
            hierarchy.Root.Level = Level.Debug;
            // The code's fixed C:\ProgramData\... names this folder under the working directory.
            Directory.CreateDirectory("C:/ProgramData/Dorveren/LN Transfer");
            return appender;
        }

        public static void ClearLog()
        {
            memory.Clear();
        }

        public static string[] LogLines()
        {
            return memory.GetEvents().Select(e => e.RenderedMessage).ToArray();
        }

        /// <summary>
        /// Waits up to the given seconds for a log line that contains text.
        /// </summary>
        public static bool WaitForLog(string text, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (LogLines().Any(l => l.Contains(text)))
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// Starts the service on the config, waits until the condition holds, and stops it.
        /// </summary>
        public static void RunService(string config, Func<bool> until, int seconds = 30, string rootAttributes = "")
        {
            WriteConfig(config, rootAttributes);
            ClearLog();
            TestService service = new TestService();
            service.Start();
            try
            {
                Xunit.Assert.True(WaitUntil(until, seconds));
            }
            finally
            {
                service.Stop();
            }
        }

        /// <summary>
        /// Writes the LNTransferConfig.xml that the service loads on start.
        /// </summary>
        public static void WriteConfig(string connections, string rootAttributes = "")
        {
            string folder = Path.Combine(BinFolder, "config");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "LNTransferConfig.xml"), "<cloudPrinting " + rootAttributes + ">" + connections + "</cloudPrinting>");
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lnt-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Starts and stops the service as the service host does.
    /// </summary>
    class TestService : LNTransferService
    {
        /// <summary>
        /// Outside the test's synchronization context, as the service host calls it: xunit
        /// would otherwise wait for the agents' async loops.
        /// </summary>
        public void Start() { System.Threading.Tasks.Task.Run(() => OnStart(new string[0])).Wait(); }
        public new void Stop() { OnStop(); }
        public void Command(int command) { OnCustomCommand(command); }
    }
}
