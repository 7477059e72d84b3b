// Part of the MMC 3.0 stand-in (see ManagementConsole.cs): the console window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.ManagementConsole
{
    /// <summary>
    /// The scope tree on the left, the selected node's form view in the middle and its actions on
    /// the right. A form view is made once per node, on its first selection.
    /// </summary>
    public class ConsoleWindow : Form
    {
        private readonly NamespaceSnapInBase snapIn;
        private readonly TreeView tree = new TreeView { Dock = DockStyle.Left, Width = 280, HideSelection = false, LabelEdit = true };
        private readonly Panel viewPanel = new Panel { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel actionsPane = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 210, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        private readonly Dictionary<ScopeNode, FormView> views = new Dictionary<ScopeNode, FormView>();
        private readonly HashSet<ScopeNode> expanded = new HashSet<ScopeNode>();
        private ScopeNode selected;
        private FormView shown;
        private bool rebuilding;
        private bool rebuildPending;

        public ConsoleWindow(NamespaceSnapInBase snapIn, string title)
        {
            this.snapIn = snapIn;
            Text = title;
            Size = new Size(1200, 760);
            snapIn.Console.Owner = this;
            tree.ImageList = snapIn.SmallImages.ImageList;
            Controls.Add(viewPanel);
            Controls.Add(new Splitter { Dock = DockStyle.Left });
            Controls.Add(tree);
            Controls.Add(actionsPane);

            tree.BeforeExpand += (s, e) => { ((ScopeNode)e.Node.Tag).DoExpand(); expanded.Add((ScopeNode)e.Node.Tag); };
            tree.AfterCollapse += (s, e) => expanded.Remove((ScopeNode)e.Node.Tag);
            tree.AfterSelect += (s, e) => { if (!rebuilding) Select((ScopeNode)e.Node.Tag); };
            tree.BeforeLabelEdit += (s, e) => e.CancelEdit = (((ScopeNode)e.Node.Tag).EnabledStandardVerbs & StandardVerbs.Rename) == 0;
            tree.AfterLabelEdit += (s, e) =>
            {
                // The node names itself; the label follows on the next rebuild.
                e.CancelEdit = true;
                if (e.Label != null)
                    Rename((ScopeNode)e.Node.Tag, e.Label);
            };
            FormClosing += (s, e) => Shutdown();

            snapIn.NodesChanged += (s, e) => RequestRebuild();
            snapIn.Initialize();
            Rebuild();
            if (tree.Nodes.Count > 0)
                tree.SelectedNode = tree.Nodes[0];
        }

        /// <summary>
        /// The node whose view is shown.
        /// </summary>
        public ScopeNode SelectedNode
        {
            get { return selected; }
            set { tree.SelectedNode = Find(tree.Nodes, value); }
        }

        /// <summary>
        /// The form view shown for the selected node, if any.
        /// </summary>
        public FormView ShownView
        {
            get { return shown; }
        }

        /// <summary>
        /// Expands the node in the tree, as a click on its expand icon does.
        /// </summary>
        public void Expand(ScopeNode node)
        {
            TreeNode treeNode = Find(tree.Nodes, node);
            if (treeNode != null)
                treeNode.Expand();
        }

        /// <summary>
        /// Renames the node as an edit of its label in the tree does.
        /// </summary>
        public void Rename(ScopeNode node, string newText)
        {
            node.DoRename(newText);
            RequestRebuild();
        }

        private void RequestRebuild()
        {
            if (rebuildPending || !IsHandleCreated)
            {
                if (!IsHandleCreated)
                    Rebuild();
                return;
            }
            rebuildPending = true;
            BeginInvoke((MethodInvoker)Rebuild);
        }

        private void Rebuild()
        {
            rebuildPending = false;
            rebuilding = true;
            tree.BeginUpdate();
            tree.Nodes.Clear();
            if (snapIn.RootNode != null)
                tree.Nodes.Add(Build(snapIn.RootNode));
            tree.EndUpdate();
            TreeNode stillThere = Find(tree.Nodes, selected);
            if (stillThere != null)
                tree.SelectedNode = stillThere;
            rebuilding = false;

            foreach (ScopeNode gone in views.Keys.Where(n => Find(tree.Nodes, n) == null).ToList())
            {
                if (views[gone] == shown)
                    HideShown();
                views[gone].DoShutdown();
                views.Remove(gone);
            }
            if (stillThere == null && tree.Nodes.Count > 0)
            {
                ScopeNode parent = selected != null ? selected.Parent : null;
                tree.SelectedNode = Find(tree.Nodes, parent) ?? tree.Nodes[0];
            }
            else if (selected != null)
            {
                ShowActions(selected);
            }
        }

        private TreeNode Build(ScopeNode node)
        {
            TreeNode treeNode = new TreeNode(node.DisplayName ?? string.Empty, node.ImageIndex, node.SelectedImageIndex) { Tag = node };
            foreach (ScopeNode child in node.Children)
                treeNode.Nodes.Add(Build(child));
            if (!node.Expanded && !node.HideExpandIcon && node.Children.Count == 0)
                treeNode.Nodes.Add(new TreeNode(string.Empty) { Tag = node });
            if (expanded.Contains(node) || node.Parent == null)
                treeNode.Expand();
            return treeNode;
        }

        private static TreeNode Find(TreeNodeCollection nodes, ScopeNode node)
        {
            foreach (TreeNode treeNode in nodes)
            {
                if (treeNode.Tag == node && treeNode.Text.Length > 0)
                    return treeNode;
                TreeNode found = Find(treeNode.Nodes, node);
                if (found != null)
                    return found;
            }
            return null;
        }

        private void Select(ScopeNode node)
        {
            HideShown();
            selected = node;
            ShowActions(node);
            if (node.ViewDescriptions.Count == 0)
                return;
            FormView view;
            if (!views.TryGetValue(node, out view))
            {
                // Only a form view is made here, and always from the default description; MMC also
                // hosts list views and HTML views for a node.
                FormViewDescription description = (FormViewDescription)node.ViewDescriptions[node.ViewDescriptions.DefaultIndex];
                view = (FormView)Activator.CreateInstance(description.ViewType, true);
                view.ScopeNode = node;
                view.Control = (Control)Activator.CreateInstance(description.ControlType, true);
                view.Control.Dock = DockStyle.Fill;
                views[node] = view;
                IFormViewControl formViewControl = view.Control as IFormViewControl;
                if (formViewControl != null)
                    formViewControl.Initialize(view);
                view.DoInitialize();
            }
            viewPanel.Controls.Add(view.Control);
            shown = view;
            view.DoShow();
        }

        private void HideShown()
        {
            if (shown != null)
            {
                FormView hiding = shown;
                shown = null;
                viewPanel.Controls.Clear();
                hiding.DoHide();
            }
        }

        private void ShowActions(ScopeNode node)
        {
            actionsPane.Controls.Clear();
            actionsPane.Controls.Add(new Label { Text = node.DisplayName, Font = new Font(Font, FontStyle.Bold), AutoSize = true });
            foreach (Action action in node.ActionsPaneItems.OfType<Action>())
            {
                Action clicked = action;
                AddAction(action.DisplayName, action.ImageIndex, () => node.DoAction(clicked));
            }
            // The Properties verb adds no action in this stub, unlike MMC, which lists a
            // Properties action and opens the node's property sheet.
            if ((node.EnabledStandardVerbs & StandardVerbs.Rename) != 0)
                AddAction("Rename", -1, () => { TreeNode treeNode = Find(tree.Nodes, node); if (treeNode != null) treeNode.BeginEdit(); });
            if ((node.EnabledStandardVerbs & StandardVerbs.Delete) != 0)
                AddAction("Delete", -1, () => node.DoDelete());
            if ((node.EnabledStandardVerbs & StandardVerbs.Refresh) != 0)
                AddAction("Refresh", -1, () => { node.DoRefresh(); Select(node); });
        }

        private void AddAction(string text, int imageIndex, System.Action act)
        {
            Button button = new Button { Text = text, Width = 190, Height = 28, TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat };
            if (imageIndex >= 0 && imageIndex < snapIn.SmallImages.ImageList.Images.Count)
            {
                button.Image = snapIn.SmallImages.ImageList.Images[imageIndex];
                button.ImageAlign = ContentAlignment.MiddleLeft;
                button.TextImageRelation = TextImageRelation.ImageBeforeText;
            }
            button.Click += (s, e) => act();
            actionsPane.Controls.Add(button);
        }

        private void Shutdown()
        {
            if (snapIn.IsModified)
                snapIn.SaveCustomData();
            HideShown();
            foreach (FormView view in views.Values)
                view.DoShutdown();
            views.Clear();
        }
    }
}
