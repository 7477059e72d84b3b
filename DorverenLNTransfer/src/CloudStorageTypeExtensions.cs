/*
 * Maps each cloud storage type to the handler class that FileTransferHandlerFactory instantiates
 * for it; LN and S3 have handlers and any other value maps to null.
 */
using System;

using Dorveren.LN.Transfer.LN;

namespace Dorveren.LN.Transfer
{
    public static class CloudStorageTypeExtensions
    {
        public static Type GetTransferHandlerType(this CloudStorageType type)
        {
            switch (type)
            {
                case CloudStorageType.LN:
                    return typeof(LNFileTransferHandler);
                case CloudStorageType.S3:
                    return typeof(S3FileTransferHandler);
                default:
                    return null;
            }
        }
    }
}
