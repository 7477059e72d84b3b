using System;
using System.Linq;
using System.Windows.Forms;
using Dorveren.LN.Transfer.UI;
using Microsoft.ManagementConsole;
using Xunit;

namespace Dorveren.LN.Transfer.Tests
{
    /// <summary>
    /// The snap-in in the MMC stand-in's console window, driven as a person would: through its
    /// tree, its buttons and the dialogs it opens.
    /// </summary>
    class SnapInWindow : IDisposable
    {
        private readonly System.Collections.Generic.Queue<Func<Form, bool>> dialogAnswers = new System.Collections.Generic.Queue<Func<Form, bool>>();
        private readonly Timer dialogTimer = new Timer { Interval = 100 };

        public LNTransferSnapIn SnapIn { get; private set; }
        public ConsoleWindow Window { get; private set; }

        public SnapInWindow()
        {
            SnapIn = new LNTransferSnapIn();
            Window = new ConsoleWindow(SnapIn, "test");
            Window.Show();
            dialogTimer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Window && f.Visible);
                if (dialog != null && dialogAnswers.Count > 0 && dialogAnswers.Peek()(dialog))
                    dialogAnswers.Dequeue();
                // The snap-in asks to save changes whenever a changed form is left, and then to
                // reload a running service: yes.
                else if (dialog != null && dialogAnswers.Count == 0 && (dialog.Text == "Save" || dialog.Text == "Reload"))
                    Click(dialog, "Yes");
            };
            dialogTimer.Start();
            Pump();
        }

        /// <summary>
        /// The dialogs that open get these answers in turn; each returns true when it has
        /// answered.
        /// </summary>
        public void OnDialog(Func<Form, bool> answer)
        {
            dialogAnswers.Enqueue(answer);
        }

        public bool DialogAnswered { get { return dialogAnswers.Count == 0; } }

        public static bool Click(Form dialog, string button)
        {
            Button found = Controls<Button>(dialog).FirstOrDefault(b => b.Text.Replace("&", "") == button);
            if (found == null)
                return false;
            found.PerformClick();
            return true;
        }

        /// <summary>
        /// A mouse click on the control, which for a check box also toggles it.
        /// </summary>
        public static void ClickControl(Control control)
        {
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        public static System.Collections.Generic.IEnumerable<T> Controls<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T)
                    yield return (T)child;
                foreach (T inner in Controls<T>(child))
                    yield return inner;
            }
        }

        public ScopeNode Node(params string[] path)
        {
            ScopeNode node = SnapIn.RootNode;
            foreach (string name in path)
            {
                Window.Expand(node);
                Pump();
                node = node.Children.Single(c => c.DisplayName.StartsWith(name + " "));
            }
            Window.Expand(node);
            Pump();
            return node;
        }

        public Control Select(ScopeNode node)
        {
            Window.SelectedNode = node;
            Pump();
            return Window.ShownView.Control;
        }

        /// <summary>
        /// Clicks a button of the actions pane.
        /// </summary>
        public void Action(string text)
        {
            Button button = Controls<Button>(Window).First(b => b.Text == text && !(b.Parent is UserControl));
            button.PerformClick();
            Pump();
        }

        public void Pump(int milliseconds = 300)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// TestSupport.WaitUntil, with the window's messages handled meanwhile.
        /// </summary>
        public bool WaitUntil(Func<bool> condition, int seconds = 20)
        {
            return TestSupport.WaitUntil(() => { Pump(100); return condition(); }, seconds);
        }

        public void Dispose()
        {
            SnapIn.IsModified = false;
            dialogTimer.Stop();
            Window.Close();
            Window.Dispose();
            ((LNTransferRootNode)SnapIn.RootNode).Dispose();
        }
    }
}
