/*
 * Represents one upload folder as an MMC scope node. The base class builds it from its XML
 * configuration, it uses the upload-folder icon, and it offers a form view that pairs
 * UploadFolderFormView with UploadFolderFormControl.
 */
using System.Xml;

using Microsoft.ManagementConsole;

using Dorveren.LN.Transfer.UI.Properties;
namespace Dorveren.LN.Transfer.UI {
  /// <summary>
  /// MMC node for one upload folder
  /// </summary>
  public class UploadFolderNode : TransferFolderNode {
    public UploadFolderNode(XmlNode folderConfig)
      : base(folderConfig) {
      //
      // Set icons for the node
      //
      ImageIndex = Constants.ICON_INDEX_UPLOAD_FOLDER;
      SelectedImageIndex = Constants.ICON_INDEX_UPLOAD_FOLDER;

      FormViewDescription dataView = new FormViewDescription();
      dataView.DisplayName = "Upload Folder Settings";
      dataView.ViewType = typeof(UploadFolderFormView);
      dataView.ControlType = typeof(UploadFolderFormControl);
      ViewDescriptions.Add(dataView);
      // Makes the first view description the one shown when the node is selected.
      ViewDescriptions.DefaultIndex = 0;
    }
  }
}
