using System;
using System.Text;

namespace Dorveren.LN.Transfer.Utils
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The messages of the exception and its inner exceptions, outermost first, separated by
        /// " --> ". Every inner exception of an AggregateException is included.
        /// </summary>
        public static string GetAllMessages(this Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            Append(sb, ex);
            return sb.ToString();
        }

        private static void Append(StringBuilder sb, Exception ex)
        {
            if (ex == null)
                return;
            if (sb.Length > 0)
                sb.Append(" --> ");
            sb.Append(ex.Message);
            AggregateException aggregate = ex as AggregateException;
            if (aggregate != null)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                    Append(sb, inner);
            }
            else
            {
                Append(sb, ex.InnerException);
            }
        }
    }
}
