/*
 * Exposes a file-share destination's settings as typed properties read from and written to
 * attributes on the node's XML config element, and registers the settings form view for the node.
 * Each getter applies its own default when an attribute is missing or unreadable:
 * OverwriteExisting defaults to true, the other flags to false, and the timeout to 0.
 */
using System;
using Microsoft.ManagementConsole;
using System.Xml;
using System.Security;

namespace Dorveren.LN.Transfer.UI
{
    class FileShareNode : PrintDestinationNode<FileShare>
    {
        public string FileShareName { get { return PrintDestinationName; } }

        /// <summary>
        /// Hides the base Config behind an XmlElement cast so attributes can be read and written;
        /// the cast throws if the config node is not an element.
        /// </summary>
        private new XmlElement Config { get { return (XmlElement)base.Config; } }

        public override string PrintDestinationStatus
        {
            get
            {
                return this.PrintDestination.Status.ToString();
            }
        }

        public bool OverwriteExisting
        {
            get
            {
                string attr = Config.GetAttribute("overwriteExisting");
                // GetAttribute returns an empty string for a missing attribute, so anything other
                // than a case-insensitive "false" reads as true.
                return !(bool.FalseString.Equals(attr, StringComparison.OrdinalIgnoreCase));
            }
            set { Config.SetAttribute("overwriteExisting", value.ToString().ToLower()); }
        }

        public string Command
        {
            get
            {
                string cmd = Config.GetAttribute("command");
                // An empty or missing attribute is returned as the empty string without
                // unescaping.
                if (String.IsNullOrEmpty(cmd))
                    return cmd;
                SecurityElement element = new SecurityElement("command", cmd);
                return element.Text; // strip xml escapes
            }
            // The value is stored XML-escaped; the getter reverses this through SecurityElement.
            set { Config.SetAttribute("command", SecurityElement.Escape(value)); }
        }

        public bool DeleteFileAfterCommand
        {
            get
            {
                string attr = Config.GetAttribute("deleteFileAfterCommand");
                // Only a case-insensitive "true" counts; missing or other values read as false.
                return bool.TrueString.Equals(attr, StringComparison.OrdinalIgnoreCase);
            }
            set { Config.SetAttribute("deleteFileAfterCommand", value.ToString().ToLower()); }
        }

        public int CommandTimeout
        {
            get
            {
                int val;
                // TryParse leaves 0 for a missing or non-numeric attribute, and Reload in the form
                // view turns 0 into a disabled 10.
                int.TryParse(Config.GetAttribute("commandTimeout"), out val);
                return val;
            }
            set { Config.SetAttribute("commandTimeout", value.ToString()); }
        }

        public bool CommandSingleMode
        {
            get
            {
                string attr = Config.GetAttribute("singleMode");
                return bool.TrueString.Equals(attr, StringComparison.OrdinalIgnoreCase);
            }
            // Written as "True"/"False" without lowercasing; the getter compares
            // case-insensitively, so both spellings read back correctly.
            set { Config.SetAttribute("singleMode", value.ToString()); }
        }

        public override void Initialize(XmlNode fileShareConfig)
        {
            base.Initialize(fileShareConfig);

            this.ImageIndex =
            this.SelectedImageIndex = Constants.ICON_INDEX_FILESHARE;

            // Set up the forms view
            FormViewDescription fileShareFormView = new FormViewDescription();
            fileShareFormView.DisplayName = "File Share Settings";
            fileShareFormView.ViewType = typeof(FileShareFormView);
            fileShareFormView.ControlType = typeof(FileShareFormControl);
            this.ViewDescriptions.Add(fileShareFormView);
            this.ViewDescriptions.DefaultIndex = 0;
        }

        protected override void ParseConfig()
        {
            base.ParseConfig();
            string value = Config.GetAttribute("overwriteExisting");
            // Rewrites the attribute in normalized lowercase form and copies the flag onto the
            // PrintDestination object. For example, "FALSE" becomes false and is stored as
            // "false".
            OverwriteExisting = (value == null || !value.Equals(bool.FalseString, StringComparison.InvariantCultureIgnoreCase));
            PrintDestination.OverwriteExisting = OverwriteExisting;
        }

        /// <summary>
        /// Marks the node as being deleted before asking the parent connection node to remove it;
        /// the cast requires the parent to be a ConnectionNode.
        /// </summary>
        protected override void OnDelete(Microsoft.ManagementConsole.SyncStatus status)
        {
            this.IsBeingDeleted = true;
            ConnectionNode connection = (ConnectionNode)this.Parent;
            connection.DeleteFileShareNode(this);
        }
    }
}
