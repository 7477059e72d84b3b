// Stand-in for System.ServiceProcess.ServiceController (see ServiceHost.cs): it asks the host
// program that runs the service, and Start launches that host. An installed service is an exe
// beside this one whose installer (RunInstaller) has a ServiceInstaller of that name.
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private readonly int port = global::ServiceProcess.ServiceHost.DefaultPort;
        private string exe;
        private string displayName;

        public string ServiceName { get; private set; }

        /// <summary>
        /// As read by the last Refresh.
        /// </summary>
        public ServiceControllerStatus Status { get; private set; }

        public ServiceController(string name)
        {
            ServiceName = name;
            // Refresh never looks the service up, so in this stub a name that no installer
            // declares reads as Stopped, whereas the real class throws InvalidOperationException
            // when Status is read for a service that does not exist.
            Refresh();
        }

        /// <summary>
        /// This assembly, where it is installed (not a shadow copy).
        /// </summary>
        private static string HostExe
        {
            get { return new Uri(Assembly.GetExecutingAssembly().EscapedCodeBase).LocalPath; }
        }

        public string DisplayName
        {
            get
            {
                FindService();
                return displayName;
            }
        }

        public void Refresh()
        {
            try
            {
                string answer = Send("STATUS");
                ServiceControllerStatus status;
                Status = Enum.TryParse(answer, out status) ? status : ServiceControllerStatus.Stopped;
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                // No host listens, or it is just ending.
                Status = ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            Refresh();
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("An instance of the service " + ServiceName + " is already running.");
            FindService();
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} \"{2}\"", HostExe, port, exe))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(start);
            Status = ServiceControllerStatus.StartPending;
        }

        public void Stop()
        {
            Control("STOP");
        }

        public void ExecuteCommand(int command)
        {
            Control("COMMAND", command.ToString());
        }

        /// <summary>
        /// Empty in this stub, which holds nothing to release; the real class frees its service
        /// handles here.
        /// </summary>
        public void Dispose()
        {
        }

        private void Control(string request, string argument = null)
        {
            try
            {
                string answer = Send(request, argument);
                if (answer.StartsWith("Error "))
                    throw new InvalidOperationException(answer.Substring(6));
                Refresh();
            }
            catch (SocketException ex)
            {
                throw new InvalidOperationException("Cannot control the service " + ServiceName + ": it is not running.", ex);
            }
        }

        private string Send(string request, string argument = null)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            using (StreamReader reader = new StreamReader(client.GetStream()))
            {
                writer.WriteLine(request + " " + ServiceName + (argument == null ? "" : " " + argument));
                return reader.ReadLine() ?? "";
            }
        }

        private void FindService()
        {
            if (exe != null)
                return;
            string folder = Path.GetDirectoryName(HostExe);
            foreach (string file in Directory.GetFiles(folder, "*.exe"))
            {
                try
                {
                    foreach (Type type in Assembly.LoadFrom(file).GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t) && t.GetCustomAttributes(typeof(System.ComponentModel.RunInstallerAttribute), false).Length > 0))
                    {
                        ServiceInstaller installer = ((Installer)Activator.CreateInstance(type)).Installers.OfType<ServiceInstaller>().FirstOrDefault(i => i.ServiceName == ServiceName);
                        if (installer != null)
                        {
                            exe = file;
                            displayName = installer.DisplayName;
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Not an assembly, or one that does not load here.
                }
            }
            throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
        }
    }
}
