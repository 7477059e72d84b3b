/*
 * Scope node that wraps one print destination XML element. Initialize or Reload stores the
 * element, and ParseConfig builds a new T from its path attribute and reads its enabled flag. The
 * node's caption is rebuilt through NodeUtils whenever that flag is set. The enabled state lives
 * only in the element's enabled attribute, so IsEnabled reads and writes the XML directly. The
 * Save and Revert actions go to the root node two levels up, and Reload raises ModelChange so open
 * form views refresh.
 */
using System;
using System.Xml;
using Microsoft.ManagementConsole;

namespace Dorveren.LN.Transfer.UI
{
    internal abstract class PrintDestinationNode<T> : ScopeNode, INodeState where T : PrintDestination, new()
    {
        /// <summary>
        /// Expected to be an XmlElement, because IsEnabled and ParseConfig cast it without a check.
        /// </summary>
        private XmlNode config;

        public T PrintDestination { get; private set; }

        public event EventHandler ModelChange;

        protected abstract override void OnDelete(SyncStatus status);

        public abstract string PrintDestinationStatus { get; }

        public string PrintDestinationName
        {
            get { return PrintDestination.UNCPath; }
            set
            {
                UpdateDisplayName();
            }
        }

        public XmlNode Config
        {
            get
            {
                return config;
            }
            set { config = value; }
        }

        public bool IsEnabled
        {
            get
            {
                // GetAttribute returns an empty string for a missing attribute, so any value other
                // than a case-insensitive "false", including no attribute at all, counts as
                // enabled.
                string value = ((XmlElement)config).GetAttribute("enabled");
                return !Boolean.FalseString.Equals(value,System.StringComparison.OrdinalIgnoreCase);
            }
            set
            {
                XmlNode isEnabledNode = config.Attributes.GetNamedItem("enabled");
                // Enabling leaves a missing attribute absent, since absence already reads as
                // enabled; disabling adds the attribute if needed. Values are written in
                // lowercase, e.g. "false".
                if (value)
                {
                    if (isEnabledNode != null)
                    {
                        isEnabledNode.Value = Boolean.TrueString.ToLower();
                    }
                }
                else
                {
                    if (isEnabledNode == null)
                    {
                        ((XmlElement)config).SetAttribute("enabled", Boolean.FalseString.ToLower());
                    }
                    else
                    {
                        isEnabledNode.Value = Boolean.FalseString.ToLower();
                    }
                }
                
                UpdateDisplayName();
            }

        }

        public PrintDestinationNode()
            : base(true)
        {
            // Delete is the only standard verb turned on, and the handling of OnDelete is left to
            // subclasses.
            EnabledStandardVerbs = StandardVerbs.Delete;
        }


        public PrintDestinationNode(XmlNode fileShareConfig) : this()
        {
            
            Initialize(fileShareConfig);
        }

        public virtual void Initialize(XmlNode fileShareConfig)
        {
            this.config = fileShareConfig;
            ParseConfig();
            AddActions();
        }

        protected virtual void ParseConfig()
        {
            String path = ((XmlElement)config).GetAttribute("path");

            this.PrintDestination = new T();
            this.PrintDestination.UNCPath = path;

            string isEnabled = ((XmlElement)config).GetAttribute("enabled");
            // Setting IsEnabled here normalizes the attribute and recomputes DisplayName. That
            // needs PrintDestination assigned first, because the caption is built from its
            // UNCPath.
            this.IsEnabled = (isEnabled == null || !isEnabled.Equals(Boolean.FalseString, System.StringComparison.InvariantCultureIgnoreCase));
        }

        public void UpdateDisplayName()
        {
            // A destination is shown enabled only when its parent ConnectionNode is enabled too;
            // before it has that parent it shows as disabled.
            bool isParentJobEngineEnabled = Parent is ConnectionNode && ((ConnectionNode)Parent).IsEnabled;
            DisplayName = NodeUtils.GetDisplayName(PrintDestinationName, IsEnabled && isParentJobEngineEnabled);
        }

        private void AddActions()
        { 
            Microsoft.ManagementConsole.Action saveAction = new Microsoft.ManagementConsole.Action();
            saveAction.DisplayName = Properties.Resources.SnapInAction_Save;
            saveAction.Description = Properties.Resources.SnapInAction_Save_description;
            saveAction.ImageIndex = 3;
            saveAction.Tag = "SaveConfig";
            ActionsPaneItems.Add(saveAction);

            Microsoft.ManagementConsole.Action revertAction = new Microsoft.ManagementConsole.Action();
            revertAction.DisplayName = Properties.Resources.SnapInAction_Revert;
            revertAction.Description = Properties.Resources.SnapInAction_Revert_description;
            revertAction.ImageIndex = 4;
            revertAction.Tag = "Revert";
            ActionsPaneItems.Add(revertAction);
        }

        protected override void OnAction(Microsoft.ManagementConsole.Action action, AsyncStatus status)
        {
            // Assumes the node sits two levels below an LNTransferRootNode, since the cast throws
            // otherwise. Tags other than these two are ignored.
            string actionTag = (string)action.Tag;
            switch (actionTag)
            {
                case "SaveConfig":
                    {
                        ((LNTransferRootNode)Parent.Parent).Save();
                        break;
                    }
                case "Revert":
                    {
                        ((LNTransferRootNode)Parent.Parent).Reload();
                        break;
                    }
            }
        }

        internal virtual void Reload(XmlNode config)
        {
            // Replaces the element and rebuilds PrintDestination as a new T before notifying
            // subscribers, so views must reread from the node rather than keep the old object.
            this.config = config;
            this.ParseConfig();
            OnModelChange();
        }

        private void OnModelChange()
        {
            // The null check skips raising the event when no view has subscribed.
            if (ModelChange != null)
                ModelChange(this, EventArgs.Empty);
        }

        private bool isBeingDeleted;

        public bool IsBeingDeleted
        {
            get { return isBeingDeleted; }
            set { isBeingDeleted = value; }
        }
    }
}
