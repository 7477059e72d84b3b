namespace Dorveren.LN.Transfer.UI
{
	/// <summary>
	/// Lets a node report whether it is being deleted.
	/// </summary>
	public interface INodeState
	{
		/// <summary>
		/// Set while the node is being deleted.
		/// </summary>
		bool IsBeingDeleted { get; set; }
	}
}
