/*
 * Wraps a string identifier so that two instances compare equal when their ID strings match, and
 * also when both are null. The hash is taken from the string, so instances can serve as dictionary
 * or set keys.
 */
using System;

namespace Dorveren.LN.Transfer
{
    public class PrintItemID
    {
        
        protected string id;

        public string ID
        {
            get { return id; }
        }

        public PrintItemID(string id)
        {
            this.id = id;
        }

        public override bool Equals(object obj)
        {
            // Null or any object that is not a PrintItemID compares unequal.
            PrintItemID other = obj as PrintItemID;
            if (other != null)
            {
                if (this.ID == null)
                    return other.ID == null;
                else
                    return this.ID.Equals(other.ID);
            }
            return false;
        }

        public override int GetHashCode()
        {
            if (this.ID != null)
                return ID.GetHashCode();
            // With a null ID, the hash falls back to the object's identity.
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return id;
        }
    }

}
