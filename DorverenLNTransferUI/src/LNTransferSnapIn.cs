using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.ManagementConsole;
using Microsoft.ManagementConsole.Advanced;
using Microsoft.Win32;

using Dorveren.LN.Transfer.UI.Properties;

namespace Dorveren.LN.Transfer.UI {

  [SnapInSettings("{6AE47092-4BD5-4D50-B2E9-0D5966D7B18E}",
    DisplayName = "Dorveren LN Transfer Service",
    Description = "Configure Dorveren LN Transfer Service",
    Vendor = "Dorveren")]
  [SnapInAbout("LNTransferAbout.dll", IconId = 101)]
  public class LNTransferSnapIn : SnapIn {

    public LNTransferSnapIn() {
      RootNode = new LNTransferRootNode();

      // Pure green pixels in the image strips become transparent.
      Color transparentColor = Color.FromArgb(0, 255, 0);

      string imageResourceName = @"Dorveren.LN.Transfer.UI.images.large.bmp";
      // Throws if the embedded resource name does not match, since the stream would be null.
      Bitmap originalLargeImage = new Bitmap(typeof(LNTransferSnapIn).Assembly.GetManifestResourceStream(imageResourceName));
      LargeImages.TransparentColor = transparentColor;
      LargeImages.AddStrip(originalLargeImage);

      imageResourceName = @"Dorveren.LN.Transfer.UI.images.small.bmp";
      Bitmap originalSmallImage = new Bitmap(typeof(LNTransferSnapIn).Assembly.GetManifestResourceStream(imageResourceName));
      SmallImages.TransparentColor = transparentColor;
      SmallImages.AddStrip(originalSmallImage);
    }

    /// <summary>
    /// Save modified settings
    /// </summary>
    /// <remarks>
    /// This must be called by LNTransferRootNode when the node receives a Delete command
    /// We cannot override Microsoft.ManagementConsole.SnapIn.Modified because it is not virtual.
    /// </remarks>
    public void HandleIsModified() {
      // Only prompts when MMC reports unsaved changes.
      if (this.IsModified) {
        // newer hotfixes of MMC 3.0 need this to order the snap-in to save its data
        OnSaveCustomData(null);
      }
    }

    /// <summary>
    /// Override SnapIn.OnSaveCustomData() to facilitate automatic saving of settings.
    /// </summary>
    /// <param name="status">SyncStatus reports results</param>
    /// <returns>byte buffer with persistence data(ignored)</returns>
    /// <remarks>For more info, see the knowledge base article
    /// "PRB: MMC May Save Snap-In Settings on Closing without Prompting"
    /// http://support.microsoft.com/default.aspx?scid=kb;en-us;324961
    /// </remarks>
    protected override byte[] OnSaveCustomData(SyncStatus status) {

      LNTransferRootNode rootNode = RootNode as LNTransferRootNode;
      MessageBoxParameters msgDetails = new MessageBoxParameters();

      msgDetails.Buttons = MessageBoxButtons.YesNo;
      msgDetails.Caption = Resources.SnapInAction_Save;
      msgDetails.DefaultButton = MessageBoxDefaultButton.Button1;
      msgDetails.Icon = MessageBoxIcon.Question;
      msgDetails.Text = Resources.Question_save;

      // Yes saves the nodes; No reloads them only for the console-invoked call with null status,
      // dropping the edits.
      switch (Console.ShowDialog(msgDetails)) {
        case DialogResult.Yes:
          rootNode.Save();
          break;
        case DialogResult.No:
          if (status == null) {
            rootNode.Reload(); // Oops the user doesn't want the changes.
          }
          break;
      }
      // Settings live in the nodes' own files, so the console receives an empty buffer.
      return new byte[0];
    }

    protected override void OnInitialize() {
      base.OnInitialize();

      //
      // Keep the reported version number in agreement with the installed
      // version (bug with MMC 3.0 where the registered version number
      // is not updated after a more recent installation).
      //
      String actualVersion = GetActualVersionString();
      RegistryKey snapinEntry = null;
      try {
        // Writing under HKLM needs admin rights; any failure is swallowed so the snap-in still
        // loads.
        snapinEntry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\MMC\SnapIns\FX:{6AE47092-4BD5-4D50-B2E9-0D5966D7B18E}", true);
        if (snapinEntry != null) {
          Object versionNumber = snapinEntry.GetValue("Version");
          // Rewrites only when the value is absent or differs from the file version of this
          // assembly.
          if (versionNumber == null || !actualVersion.Equals(versionNumber.ToString())) {
            snapinEntry.SetValue("Version", actualVersion);
          }
        }
      } catch {
      } finally {
        if (snapinEntry != null) snapinEntry.Close();
      }
    }


    public static String GetActualVersionString() {
      FileVersionInfo infoVersion = FileVersionInfo.GetVersionInfo(typeof(LNTransferSnapIn).Assembly.Location);
      return infoVersion.FileVersion;
    }
  }
}
