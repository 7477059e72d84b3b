// Stand-in for MMC 3.0 (Microsoft Management Console), the host program of the snap-in, which
// these machines lack: the API types the snap-in uses, and a plain console window (ConsoleWindow):
// the scope-node tree with the image strips, the selected node's form view, an actions pane
// with the node's actions and standard verbs, and on close the snap-in's OnSaveCustomData when
// IsModified. The start program, mmc.exe (stubs/Mmc), loads the snap-in and shows the window.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.ManagementConsole
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SnapInSettingsAttribute : Attribute
    {
        public SnapInSettingsAttribute(string guid) { Guid = guid; }
        public string Guid { get; private set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Vendor { get; set; }
    }

    /// <summary>
    /// Names the native resource dll of the About box; kept, not used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SnapInAboutAttribute : Attribute
    {
        public SnapInAboutAttribute(string resourceModule) { ResourceModule = resourceModule; }
        public string ResourceModule { get; private set; }
        public int IconId { get; set; }
    }

    /// <summary>
    /// Registration of the snap-in with MMC; nothing to register here.
    /// </summary>
    public class SnapInInstaller : System.Configuration.Install.Installer
    {
    }

    public abstract class SnapInBase
    {
        protected virtual void OnInitialize()
        {
        }

        internal void Initialize()
        {
            OnInitialize();
        }
    }

    public abstract class NamespaceSnapInBase : SnapInBase
    {
        private ScopeNode rootNode;

        protected NamespaceSnapInBase()
        {
            // As in MMC, where a snap-in has an AppDomain of its own, every node belongs to it,
            // even one made in the snap-in's constructor.
            Current = this;
            LargeImages = new SnapInImageList();
            SmallImages = new SnapInImageList();
            Console = new Advanced.Console();
        }

        internal static NamespaceSnapInBase Current { get; private set; }

        public Advanced.Console Console { get; private set; }
        public bool IsModified { get; set; }
        public SnapInImageList LargeImages { get; private set; }
        public SnapInImageList SmallImages { get; private set; }

        public ScopeNode RootNode
        {
            get { return rootNode; }
            set
            {
                rootNode = value;
                Changed();
            }
        }

        protected virtual byte[] OnSaveCustomData(SyncStatus status)
        {
            return null;
        }

        internal byte[] SaveCustomData()
        {
            // The bytes that OnSaveCustomData returns are dropped in this stub, which calls it
            // only when the window closes; MMC stores them in the saved console file.
            return OnSaveCustomData(new SyncStatus());
        }

        /// <summary>
        /// Raised when a node's name, image or children change.
        /// </summary>
        internal event EventHandler NodesChanged;

        internal void Changed()
        {
            if (NodesChanged != null)
                NodesChanged(this, EventArgs.Empty);
        }
    }

    public abstract class SnapIn : NamespaceSnapInBase
    {
        protected SnapIn()
        {
        }
    }

    /// <summary>
    /// Square images cut from strips; pixels of the transparent color are left out.
    /// </summary>
    public sealed class SnapInImageList
    {
        internal ImageList ImageList { get; private set; }

        public SnapInImageList()
        {
            ImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
        }

        public Color TransparentColor
        {
            get { return ImageList.TransparentColor; }
            set { ImageList.TransparentColor = value; }
        }

        public void AddStrip(Image image)
        {
            ImageList.ImageSize = new Size(image.Height, image.Height);
            ImageList.Images.AddStrip(image);
        }
    }

    [Flags]
    public enum StandardVerbs
    {
        None = 0,
        Refresh = 1,
        Properties = 2,
        Delete = 4,
        Rename = 8
    }

    public abstract class Node
    {
        private string displayName;
        private int imageIndex;

        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; Notify(); }
        }

        public int ImageIndex
        {
            get { return imageIndex; }
            set { imageIndex = value; Notify(); }
        }

        public abstract NamespaceSnapInBase SnapIn { get; }

        internal void Notify()
        {
            if (SnapIn != null)
                SnapIn.Changed();
        }
    }

    public class ScopeNode : Node
    {
        private int selectedImageIndex;

        public ScopeNode() : this(false)
        {
        }

        public ScopeNode(bool hideExpandIcon)
        {
            HideExpandIcon = hideExpandIcon;
            Children = new ScopeNodeCollection(this);
            ViewDescriptions = new ViewDescriptionCollection();
            ActionsPaneItems = new ActionsPaneItemCollection();
        }

        internal bool HideExpandIcon { get; private set; }
        internal bool Expanded { get; set; }
        public override NamespaceSnapInBase SnapIn
        {
            get { return NamespaceSnapInBase.Current; }
        }

        public int SelectedImageIndex
        {
            get { return selectedImageIndex; }
            set { selectedImageIndex = value; Notify(); }
        }

        public ScopeNode Parent { get; internal set; }
        public ScopeNodeCollection Children { get; private set; }
        public ViewDescriptionCollection ViewDescriptions { get; private set; }
        public ActionsPaneItemCollection ActionsPaneItems { get; private set; }
        public StandardVerbs EnabledStandardVerbs { get; set; }

        protected virtual void OnAction(Action action, AsyncStatus status)
        {
        }

        protected virtual void OnDelete(SyncStatus status)
        {
        }

        protected virtual void OnRename(string newText, SyncStatus status)
        {
        }

        protected virtual void OnExpand(AsyncStatus status)
        {
        }

        protected virtual void OnRefresh(AsyncStatus status)
        {
        }

        internal void DoAction(Action action) { OnAction(action, new AsyncStatus()); }
        internal void DoDelete() { OnDelete(new SyncStatus()); }
        internal void DoRename(string newText) { OnRename(newText, new SyncStatus()); }
        internal void DoRefresh() { OnRefresh(new AsyncStatus()); }

        internal void DoExpand()
        {
            if (!Expanded)
            {
                Expanded = true;
                OnExpand(new AsyncStatus());
            }
        }
    }

    public sealed class ScopeNodeCollection : IEnumerable<ScopeNode>
    {
        private readonly ScopeNode owner;
        private readonly List<ScopeNode> nodes = new List<ScopeNode>();

        internal ScopeNodeCollection(ScopeNode owner)
        {
            this.owner = owner;
        }

        public int Count { get { return nodes.Count; } }

        public ScopeNode this[int index] { get { return nodes[index]; } }

        public void Add(ScopeNode node)
        {
            Insert(nodes.Count, node);
        }

        public void Insert(int index, ScopeNode node)
        {
            node.Parent = owner;
            nodes.Insert(index, node);
            owner.Notify();
        }

        public void Remove(ScopeNode node)
        {
            if (nodes.Remove(node))
            {
                owner.Notify();
                node.Parent = null;
            }
        }

        public void Clear()
        {
            foreach (ScopeNode node in nodes)
                node.Parent = null;
            nodes.Clear();
            owner.Notify();
        }

        public IEnumerator<ScopeNode> GetEnumerator() { return nodes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return nodes.GetEnumerator(); }
    }

    public class ActionsPaneItem
    {
        public object Tag { get; set; }
    }

    public class ActionsPaneExtendedItem : ActionsPaneItem
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public int ImageIndex { get; set; }
    }

    public class Action : ActionsPaneExtendedItem
    {
        public Action()
        {
        }

        public Action(string displayName, string description, int imageIndex, object tag)
        {
            DisplayName = displayName;
            Description = description;
            ImageIndex = imageIndex;
            Tag = tag;
        }
    }

    public sealed class ActionsPaneItemCollection : IEnumerable<ActionsPaneItem>
    {
        private readonly List<ActionsPaneItem> items = new List<ActionsPaneItem>();

        public void Add(ActionsPaneItem item) { items.Add(item); }
        public int Count { get { return items.Count; } }
        public IEnumerator<ActionsPaneItem> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ViewDescription
    {
        public string DisplayName { get; set; }
        public Type ViewType { get; set; }
    }

    public class FormViewDescription : ViewDescription
    {
        public FormViewDescription()
        {
        }

        public FormViewDescription(Type controlType)
        {
            ControlType = controlType;
        }

        public Type ControlType { get; set; }
    }

    public sealed class ViewDescriptionCollection : IEnumerable<ViewDescription>
    {
        private readonly List<ViewDescription> views = new List<ViewDescription>();

        public int DefaultIndex { get; set; }
        public int Count { get { return views.Count; } }
        public ViewDescription this[int index] { get { return views[index]; } }
        public void Add(ViewDescription view) { views.Add(view); }
        public IEnumerator<ViewDescription> GetEnumerator() { return views.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return views.GetEnumerator(); }
    }

    public abstract class View
    {
        public ScopeNode ScopeNode { get; internal set; }
        public NamespaceSnapInBase SnapIn { get { return ScopeNode.SnapIn; } }

        protected virtual void OnInitialize(AsyncStatus status) { }
        protected virtual void OnShow() { }
        protected virtual void OnHide() { }
        protected virtual void OnShutdown(SyncStatus status) { }

        internal void DoInitialize() { OnInitialize(new AsyncStatus()); }
        internal void DoShow() { OnShow(); }
        internal void DoHide() { OnHide(); }
        internal void DoShutdown() { OnShutdown(new SyncStatus()); }
    }

    public class FormView : View
    {
        public Control Control { get; internal set; }
    }

    public interface IFormViewControl
    {
        void Initialize(FormView view);
    }

    public class Status
    {
        public string Text { get; private set; }
        public bool Succeeded { get; private set; }

        public void Complete(string text, bool succeeded)
        {
            Text = text;
            Succeeded = succeeded;
        }
    }

    public class SyncStatus : Status
    {
    }

    public class AsyncStatus : Status
    {
    }
}

namespace Microsoft.ManagementConsole.Advanced
{
    public sealed class MessageBoxParameters
    {
        public MessageBoxParameters()
        {
            Buttons = MessageBoxButtons.OK;
            Icon = MessageBoxIcon.None;
            DefaultButton = MessageBoxDefaultButton.Button1;
        }

        public MessageBoxButtons Buttons { get; set; }
        public string Caption { get; set; }
        public MessageBoxDefaultButton DefaultButton { get; set; }
        public MessageBoxIcon Icon { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Dialogs shown over the console window.
    /// </summary>
    public sealed class Console
    {
        internal IWin32Window Owner { get; set; }

        public DialogResult ShowDialog(Form form)
        {
            return form.ShowDialog(Owner);
        }

        public DialogResult ShowDialog(MessageBoxParameters parameters)
        {
            return MessageBox.Show(Owner, parameters.Text, parameters.Caption, parameters.Buttons, parameters.Icon, parameters.DefaultButton);
        }
    }
}
