// Start of the MMC 3.0 stand-in (see stubs/Microsoft.ManagementConsole): loads the snap-in class
// that [SnapInSettings] marks in the given assembly and shows it in the console window.
// Usage: mono mmc.exe [SNAPIN.dll]   (default LNTransferUI.dll beside mmc.exe)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.ManagementConsole;

namespace Mmc
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string dll = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LNTransferUI.dll");
            Type type = Assembly.LoadFrom(Path.GetFullPath(dll)).GetTypes().First(t => t.IsDefined(typeof(SnapInSettingsAttribute), false));
            SnapInSettingsAttribute settings = (SnapInSettingsAttribute)type.GetCustomAttributes(typeof(SnapInSettingsAttribute), false)[0];
            Application.EnableVisualStyles();
            NamespaceSnapInBase snapIn = (NamespaceSnapInBase)Activator.CreateInstance(type);
            Application.Run(new ConsoleWindow(snapIn, settings.DisplayName));
        }
    }
}
