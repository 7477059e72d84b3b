using System;
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("uploadPrintersResponse")]
    public class UploadPrintersResponse : LNResponse
    {
    }

    /// <summary>
    /// The printer list is serialized as an array, so it may be null or empty.
    /// </summary>
    [XmlType("uploadPrintersRequest")]
    public class UploadPrintersRequest : LNRequest
    {
        public PrinterInfo[] printerList;
    }

    [XmlType("changePrintItemStatusResponse")]
    public class ChangePrintItemStatusResponse : LNResponse
    {
    }

    /// <summary>
    /// Asks for a temporary file to be removed; filename names the file.
    /// </summary>
    [XmlType("destroyTempFileRequest")]
    public class DestroyTempFileRequest : LNRequest
    {
        public String filename;
    }

    [XmlType("destroyTempFileResponse")]
    public class DestroyTempFileResponse : LNResponse
    {
    }

    /// <summary>
    /// Request and response pair for exchanging a printer list; the request carries no data of its
    /// own.
    /// </summary>
    [XmlType("getPrintersRequest")]
    public class GetPrintersRequest : LNRequest
    {
    }

    [XmlType("getPrintersResponse")]
    public class GetPrintersResponse : LNResponse
    {
        public PrinterInfo[] printerList;
    }
}
