/*
 * Declares two storage kinds, LN and S3, as enum values.
 */
namespace Dorveren.LN.Transfer
{
    public enum CloudStorageType
    {
        LN,
        S3
    }
}
