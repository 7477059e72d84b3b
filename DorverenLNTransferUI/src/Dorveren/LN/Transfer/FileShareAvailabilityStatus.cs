/*
 * Names four outcomes for a file share's availability, including Unknown.
 */
namespace Dorveren.LN.Transfer
{
	public enum FileShareAvailabilityStatus
	{
		Available,
		AccessDenied,
		NonExistent,
		Unknown
	}
}
