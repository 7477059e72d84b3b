using System.Windows.Forms;

namespace Dorveren.LN.Transfer.UI
{
	/// <summary>
	/// The interface for scopenode views that has a UI to access print destinations.
	/// </summary>
	/// <typeparam name="T">T concrete print destination type.</typeparam>
	interface IPrintDestinationControl<T> where T : PrintDestination
	{
		/// <summary>
		/// Check box bound to the destination's enabled state.
		/// </summary>
		CheckBox EnabledCheckBox { get; set; }
		TextBox NameTextBox { get; set; }
	}
}
