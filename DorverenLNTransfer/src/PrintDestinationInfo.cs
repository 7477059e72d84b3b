using System.Threading.Tasks;

namespace Dorveren.LN.Transfer
{
	/// <summary>
	/// Wrapper class for the destination.
	/// Keeps track of the availability/enabled properties
	/// for the destination.
	/// </summary>
	class PrintDestinationInfo
	{
		/// <summary>
		/// The destination the enabled flag belongs to.
		/// </summary>
		public PrintDestination PrintDestination { get; set; }

		/// <summary>
		/// Task for this destination; it is never set or read in this file.
		/// </summary>
		public Task RunningTask { get; set; }

		/// <summary>
		/// Flag that indicates whether the destination is enabled or not.
		/// </summary>
		public bool IsEnabled { get; set; }

		/// <summary>
		/// Set to true by the constructor so that print items are requested for a newly assigned
		/// destination.
		/// </summary>
		public bool RequestPrintItems { get; set; }

		/// <summary>
		/// Init constructor.
		/// </summary>
		/// <param name="printDestination">The destination the enabled flag belongs to.</param>
		/// <param name="isEnabled">The value of the enabled flag</param>
		public PrintDestinationInfo(PrintDestination printDestination, bool isEnabled)
		{
			this.PrintDestination = printDestination;
			this.IsEnabled = isEnabled;

			// Request print items on assignment
			this.RequestPrintItems = true;
		}

		/// <summary>
		/// Check whether this destination is currently available.
		/// </summary>
		/// <returns>true|false</returns>
		public bool IsAvailable()
		{
			// Both availability checks delegate to PrintDestination, so it must be non-null before
			// either is called.
			return this.PrintDestination.IsAvailable();
		}

		/// <summary>
		/// Check whether this printer/queue may be currently available.
		/// </summary>
		/// <returns>true|false</returns>
		public bool MayBeAvailable()
		{
			return this.PrintDestination.WasAvailable();
		}
	}
}
