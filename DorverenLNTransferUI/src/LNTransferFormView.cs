/*
 * Marks the snap-in modified whenever the user edits a check box, combo box, numeric up-down,
 * editable text box or radio button while this form view is shown. On show, it walks the whole
 * control tree and subscribes one shared handler to each of those controls' change events. On
 * hide, it unsubscribes the same handler and then asks the snap-in to handle the modified state,
 * unless the scope node reports that it is being deleted. Subclasses can ask whether the service
 * status reported by the root node is Running.
 */
using System.ServiceProcess;
using System.ServiceModel;
using System;
using System.Windows.Forms;

namespace Dorveren.LN.Transfer.UI
{
    /// <summary>
    /// A Form View to display within MMC
    /// This form is registered with the SnapIn (which is like an Add-On for MMC)
    /// This form is displayed when it's associated node is selected in MMC
    /// </summary>
    public class LNTransferFormView : Microsoft.ManagementConsole.FormView
    {
        // this is a handler to set the "property isModified" of the SnapIn.
        // "property isModified" of SnapIn will also get set when the user changes something in MMC's general List View
        private void LNTransferFormView_ValueChanged(object sender, EventArgs e)
        {
            SnapIn.IsModified = true;
        }
        protected override void OnShow()
        {
            base.OnShow();
            // Pairs with the removal in OnHide, so as long as show and hide alternate, each
            // control holds a single subscription at a time.
            addOrRemoveHandlers(Control.Controls, true);
        }
        protected override void OnHide()
        {
            // Detaching first means value changes made during or after HandleIsModified no longer
            // set IsModified.
            addOrRemoveHandlers(Control.Controls, false);
            bool hiding = false;
            // Nodes that do not implement INodeState are treated as not being deleted, so they
            // always reach HandleIsModified.
            if(ScopeNode is INodeState)
            {
                hiding = ((INodeState)ScopeNode).IsBeingDeleted;
            }
            if (!hiding)
            {
                (SnapIn as LNTransferSnapIn).HandleIsModified();
            }
        }
        /// <summary>
        /// Recurses depth-first, so controls nested inside panels or group boxes are covered too.
        /// Add and remove visit the same controls only if the tree and the ReadOnly flags are
        /// unchanged between show and hide.
        /// </summary>
        private void addOrRemoveHandlers(Control.ControlCollection controls, bool add)
        {
            foreach (Control control in controls)
            {
                if (control is CheckBox)
                {
                    if (add)
                    {
                        (control as CheckBox).CheckedChanged += LNTransferFormView_ValueChanged;
                    }
                    else
                    {
                        (control as CheckBox).CheckedChanged -= LNTransferFormView_ValueChanged;
                    }

                }
                else if (control is ComboBox)
                {
                    if (add)
                    {
                        (control as ComboBox).SelectedIndexChanged += LNTransferFormView_ValueChanged;
                    }
                    else
                    {
                        (control as ComboBox).SelectedIndexChanged -= LNTransferFormView_ValueChanged;
                    }
                }
                else if (control is NumericUpDown)
                {
                    if (add)
                    {
                        (control as NumericUpDown).ValueChanged += LNTransferFormView_ValueChanged;
                    }
                    else
                    {
                        (control as NumericUpDown).ValueChanged -= LNTransferFormView_ValueChanged;
                    }
                }
                else if (control is TextBox && !((TextBox)control).ReadOnly)
                {
                    if (add)
                    {
                        (control as TextBox).TextChanged += LNTransferFormView_ValueChanged;
                    }
                    else
                    {
                        (control as TextBox).TextChanged -= LNTransferFormView_ValueChanged;
                    }
                }
                else if (control is RadioButton)
                {
                    if (add)
                    {
                        (control as RadioButton).CheckedChanged += LNTransferFormView_ValueChanged;
                    }
                    else
                    {
                        (control as RadioButton).CheckedChanged -= LNTransferFormView_ValueChanged;
                    }
                }

                // Every control is descended into, including ones that matched a type above.
                if (control.Controls != null)
                {
                    addOrRemoveHandlers(control.Controls, add);
                }
            }
        }

        protected bool IsServiceRunning()
        {

            // The direct casts throw if the snap-in is not an LNTransferSnapIn or its root node is
            // not an LNTransferRootNode.
            return ((LNTransferRootNode)((LNTransferSnapIn)SnapIn).RootNode).GetServiceStatus() == ServiceControllerStatus.Running;
        }
    }
}
