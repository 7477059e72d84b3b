/*
 * Entry point that hands a single LNTransferService to the Windows service controller, which runs
 * it until it is stopped.
 */
using System.ServiceProcess;

namespace Dorveren.LN.Transfer
{
    static class Program
    {

        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new LNTransferService()
            };
            ServiceBase.Run(ServicesToRun);

        }
    }
}
