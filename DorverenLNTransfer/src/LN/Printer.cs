/*
 * Declares the XML message types for printer and print-item exchanges, each a request or response
 * subclass of LNRequest or LNResponse. The string in each XmlType attribute, not the class name,
 * sets the serialized type name, so renaming a class leaves the XML unchanged. Public fields are
 * serialized as elements named after the field. Requests and responses carry either a PrinterInfo
 * array or a single LNItemInfo, and several responses add nothing to their base type.
 */
using System;
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    /// <summary>
    /// Carries only what LNResponse declares, so its XML holds no content of its own.
    /// </summary>
    [XmlType("uploadPrintersResponse")]
    public class UploadPrintersResponse : LNResponse
    {
    }

    [XmlType("uploadPrintersRequest")]
    public class UploadPrintersRequest : LNRequest
    {
        /// <summary>
        /// Renaming this public field changes the element name that XmlSerializer writes and
        /// expects.
        /// </summary>
        public PrinterInfo[] printerList;
    }

    [XmlType("changePrintItemStatusResponse")]
    public class ChangePrintItemStatusResponse : LNResponse
    {
    }

    [XmlType("destroyTempFileRequest")]
    public class DestroyTempFileRequest : LNRequest
    {
        /// <summary>
        /// XmlSerializer leaves out the filename element when this is null.
        /// </summary>
        public String filename;
    }

    [XmlType("destroyTempFileResponse")]
    public class DestroyTempFileResponse : LNResponse
    {
    }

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

namespace Dorveren.LN.Transfer.LN
{
    [XmlType("getPrintItemsInfoRequest")]
    public class GetPrintItemsInfoRequest : LNRequest
    {
        /// <summary>
        /// Has the same PrinterInfo array type as GetPrintersResponse.printerList, so a list
        /// received there can be sent here unchanged.
        /// </summary>
        public PrinterInfo[] printerList;
    }

    [XmlType("getPrintItemsInfoResponse")]
    public class GetPrintItemsInfoResponse : LNResponse
    {
        public LNItemInfo[] printItems;
    }

    /// <summary>
    /// The answer names the temp file on the server that holds the item.
    /// </summary>
    [XmlType("getPrintItemFilenameRequest")]
    public class GetPrintItemFilenameRequest : LNRequest
    {
        /// <summary>
        /// The request and the response both carry an LNItemInfo under the field name printItem.
        /// </summary>
        public LNItemInfo printItem;
    }

    [XmlType("getPrintItemFilenameResponse")]
    public class GetPrintItemFilenameResponse : LNResponse
    {
        public LNItemInfo printItem;
    }

    [XmlType("getPrintItemContentRequest")]
    public class GetPrintItemContentRequest : LNRequest
    {
        public LNItemInfo printItem;
    }

    [XmlType("getPrintItemContentResponse")]
    public class GetPrintItemContentResponse : LNResponse
    {
        public LNItemInfo printItem;
    }

    [XmlType("changePrintItemStatusRequest")]
    public class ChangePrintItemStatusRequest : LNRequest
    {
        /// <summary>
        /// The item whose status is to change; its response type adds no fields of its own.
        /// </summary>
        public LNItemInfo printItem;
    }
}
