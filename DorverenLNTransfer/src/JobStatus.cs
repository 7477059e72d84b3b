/*
 * The states a job can be in: NEW, BUSY, SUCCEEDED or FAILED.
 */
namespace Dorveren.LN.Transfer
{
    public enum JobStatus
    {
        NEW,
        BUSY,
        SUCCEEDED,
        FAILED
    }
}
