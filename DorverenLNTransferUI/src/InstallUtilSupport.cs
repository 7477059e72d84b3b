using System.ComponentModel;

using Microsoft.ManagementConsole;

namespace Dorveren.LN.Transfer.UI {
  /// <summary>
  /// Add install/uninstall support to the snapin.
  /// </summary>
  [RunInstaller(true)]
  public class InstallUtilSupport : SnapInInstaller {
  }
}
