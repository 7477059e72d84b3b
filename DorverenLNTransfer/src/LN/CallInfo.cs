/*
 * Wraps an LNRequest as a DLLParameter whose XML root element is named callInfo.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlRoot("callInfo")]
    public class CallInfo<T> : DLLParameter<T>
        where T : LNRequest
    {
        /// <summary>
        /// XmlSerializer requires this parameterless constructor to deserialize the type.
        /// </summary>
        public CallInfo()
        {
        }

        public CallInfo(T obj)
            : base(obj)
        {
        }
    }
}
