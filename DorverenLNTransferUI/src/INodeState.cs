namespace Dorveren.LN.Transfer.UI {
	/// <summary>
	/// INodeState represents a UI node that can be deleted programatically from the
	/// navigation tree.
	/// </summary>
	public interface INodeState
	{
		/// <summary>
		/// Returns true if this node is in the process of being deleted from the navigation tree.
		/// </summary>
		bool IsBeingDeleted {get; set; }
	}
}
