// Stand-in for the Windows Service Control Manager, which Mono lacks: Mono's ServiceController
// throws NotImplementedException on Linux and mono-service passes no custom commands.
// The host program runs the ServiceBase service of an exe in an AppDomain whose configuration
// file is the exe's .config, and answers one-line requests on a loopback TCP port:
//   STATUS name | STOP name | COMMAND name number   ->   the service's status after the request
// Usage: mono ServiceProcess.exe [--port N] SERVICE.exe [arguments for OnStart]
// The port defaults to the appSetting serviceControlPort, else 8734. The process ends when the
// service has stopped.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;

namespace ServiceProcess
{
    class ServiceHost
    {
        internal static int DefaultPort
        {
            get
            {
                int port;
                return int.TryParse(ConfigurationManager.AppSettings["serviceControlPort"], out port) ? port : 8734;
            }
        }

        static int Main(string[] args)
        {
            int port = DefaultPort;
            if (args.Length > 1 && args[0] == "--port")
            {
                port = int.Parse(args[1]);
                args = args.Skip(2).ToArray();
            }
            string exe = Path.GetFullPath(args[0]);
            AppDomain domain = AppDomain.CreateDomain(Path.GetFileName(exe), null, new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(exe),
                ConfigurationFile = exe + ".config"
            });
            ServiceRunner runner = (ServiceRunner)domain.CreateInstanceFromAndUnwrap(typeof(ServiceRunner).Assembly.Location, typeof(ServiceRunner).FullName);
            runner.Load(exe);

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Service {0} of {1}: control port {2}", runner.ServiceName, exe, port);
            runner.Start(args.Skip(1).ToArray());
            while (runner.Status != ServiceControllerStatus.Stopped)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                {
                    string[] request = (reader.ReadLine() ?? "").Split(' ');
                    if (request.Length < 2 || request[1] != runner.ServiceName)
                    {
                        writer.WriteLine("Unknown");
                        continue;
                    }
                    try
                    {
                        if (request[0] == "STOP")
                            runner.Stop();
                        else if (request[0] == "COMMAND")
                            runner.Command(int.Parse(request[2]));
                        writer.WriteLine(runner.Status);
                    }
                    catch (Exception ex)
                    {
                        writer.WriteLine("Error " + ex.GetBaseException().Message);
                    }
                }
            }
            listener.Stop();
            return 0;
        }
    }

    /// <summary>
    /// The service, in the service's own AppDomain.
    /// </summary>
    class ServiceRunner : MarshalByRefObject
    {
        private ServiceBase service;

        public ServiceControllerStatus Status { get; private set; }

        public string ServiceName
        {
            get { return service.ServiceName; }
        }

        public ServiceRunner()
        {
            Status = ServiceControllerStatus.Stopped;
        }

        public void Load(string exe)
        {
            Type type = Assembly.LoadFrom(exe).GetTypes().First(t => typeof(ServiceBase).IsAssignableFrom(t) && !t.IsAbstract);
            service = (ServiceBase)Activator.CreateInstance(type);
        }

        public void Start(string[] args)
        {
            Status = ServiceControllerStatus.StartPending;
            Invoke("OnStart", new object[] { args });
            Status = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            Status = ServiceControllerStatus.StopPending;
            Invoke("OnStop", new object[0]);
            Status = ServiceControllerStatus.Stopped;
        }

        public void Command(int command)
        {
            Invoke("OnCustomCommand", new object[] { command });
        }

        private void Invoke(string method, object[] args)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }
    }
}
