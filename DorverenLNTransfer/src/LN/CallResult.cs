/*
 * Wraps an LNResponse as a DLLParameter whose XML root element is named callResult.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.Transfer.LN
{
    [XmlRoot("callResult")]
    public class CallResult<T> : DLLParameter<T>
        where T : LNResponse
    {
        /// <summary>
        /// XmlSerializer requires this parameterless constructor to deserialize the type.
        /// </summary>
        public CallResult()
        {
        }

        public CallResult(T obj)
            : base(obj)
        {
        }
    }
}
