/*
 * Base type for a print target identified by its UNC path; equality and hash code both use that
 * path, compared case-sensitively, so two destinations with the same path are equal and hash
 * alike.
 */
using System;

namespace Dorveren.LN.Transfer
{
    public abstract class PrintDestination
    {
        public PrintDestination()
        {
        }

        public string UNCPath { get; set; }

        public virtual void Initialize(string path)
        {
            UNCPath = path;
        }

        public override bool Equals(object obj)
        {
            PrintDestination pd = obj as PrintDestination;
            return pd != null && UNCPath.Equals(pd.UNCPath);
        }

        public override int GetHashCode()
        {
            return UNCPath.GetHashCode();
        }

        public abstract bool IsAvailable();

        public abstract bool WasAvailable();
    }
}
