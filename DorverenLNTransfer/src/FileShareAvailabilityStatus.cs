/*
 * The four results a file share availability check can report, including Unknown.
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
