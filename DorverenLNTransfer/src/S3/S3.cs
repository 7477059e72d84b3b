// The S3 transfers themselves are in Utils.AWSS3Helper and LN.S3FileTransferHandler; this
// namespace holds no types of its own.
namespace Dorveren.LN.Transfer.S3
{
}
