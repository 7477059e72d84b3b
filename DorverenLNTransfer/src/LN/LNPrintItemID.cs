/*
 * Identifies a print item by a pair of integers, a timestamp and a sequence. The base ID receives
 * the text form "timestamp:sequence".
 */
namespace Dorveren.LN.Transfer.LN
{
    public class LNPrintItemID : PrintItemID
    {
        private int timestamp;

        private int sequence;

        public int Timestamp
        {
            get
            {
                return timestamp;
            }
        }

        public int Sequence
        {
            get
            {
                return sequence;
            }
        }

        /// <summary>
        /// For example, timestamp 100 and sequence 2 give the base text "100:2".
        /// </summary>
        public LNPrintItemID(int timestamp, int sequence)
            : base(string.Format("{0}:{1}", timestamp, sequence))
        {
            this.timestamp = timestamp;
            this.sequence = sequence;
        }

        /// <summary>
        /// Equality compares only the two integers, and any object that is not an LNPrintItemID
        /// never matches.
        /// </summary>
        public override bool Equals(object obj)
        {
            LNPrintItemID other = obj as LNPrintItemID;

            return other != null && timestamp == other.timestamp && sequence == other.sequence;
        }

        /// <summary>
        /// Timestamp 100 with sequence 2 hashes to 1702. Equal IDs always produce equal hashes,
        /// which keeps hashing consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return (timestamp * 17) + sequence;
        }
    }
}
