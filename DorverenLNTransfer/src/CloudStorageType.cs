/*
 * Two kinds of cloud storage, identified as LN and S3.
 */
namespace Dorveren.LN.Transfer
{
    public enum CloudStorageType
    {
        LN,
        S3
    }
}
