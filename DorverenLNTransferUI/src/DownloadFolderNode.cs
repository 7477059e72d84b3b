/*
 * Represents one download folder as an MMC scope node. The base class builds it from its XML
 * configuration, it uses the download-folder icon, and it offers a form view that pairs
 * DownloadFolderFormView with DownloadFolderFormControl.
 */
using System.Xml;

using Microsoft.ManagementConsole;

using Dorveren.LN.Transfer.UI.Properties;
namespace Dorveren.LN.Transfer.UI {
  /// <summary>
  /// MMC node for one download folder
  /// </summary>

  public class DownloadFolderNode : TransferFolderNode {
    public DownloadFolderNode(XmlNode folderConfiguration)
      : base(folderConfiguration) {
      //
      // Set icons for the node
      //
      ImageIndex = Constants.ICON_INDEX_DOWNLOAD_FOLDER;
      SelectedImageIndex = Constants.ICON_INDEX_DOWNLOAD_FOLDER;

      FormViewDescription dataView = new FormViewDescription();
      dataView.DisplayName = "Download Folder Settings";
      dataView.ViewType = typeof(DownloadFolderFormView);
      dataView.ControlType = typeof(DownloadFolderFormControl);
      ViewDescriptions.Add(dataView);
      // Makes the first view description the one shown when the node is selected.
      ViewDescriptions.DefaultIndex = 0;
    }
  }
}
