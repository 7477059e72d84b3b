/*
 * Singleton that builds the file transfer handler for a storage type by reflection.
 */
using System;
using System.Xml;

using Dorveren.LN.Transfer.LN;
using Dorveren.LN.Transfer.Utils;

namespace Dorveren.LN.Transfer
{
    public class FileTransferHandlerFactory
    {
        public static FileTransferHandlerFactory Instance
        {
            get { return instance; }
        }

        private static FileTransferHandlerFactory instance = new FileTransferHandlerFactory();

        private static readonly SecureLogger log = SecureLogManager.GetLogger(typeof(FileTransferHandlerFactory));

        private FileTransferHandlerFactory()
        {
        }

        public IFileTransferHandler CreateHandler(string conn, CloudStorageType storageType, XmlNode connectionConfig)
        {
            try
            {
                Type handlerType = storageType.GetTransferHandlerType();
                log.DebugFormat(conn, "Creating an IFileTransferHandler of type {0}", handlerType.Name);
                // The handler class must have a public constructor taking the connection's
                // XmlNode. A type with no handler maps to null, so handlerType.Name throws; that
                // and any constructor failure are logged and give a null result.
                return (IFileTransferHandler)Activator.CreateInstance(handlerType, new object[] { connectionConfig });
            }
            catch (Exception e)
            {
                log.Error(conn, "Creating an IFileTransferHandler failed", e);
                return null;
            }
        }

    }
}
