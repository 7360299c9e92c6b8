using System;
using System.Text;

namespace ZenraTra.General
{
    public class FormatableException : Exception
    {
        /// <summary>
        /// The messages of an exception and all its inner exceptions, one per line.
        /// </summary>
        public static string ExtractMessages(Exception exc)
        {
            StringBuilder sbld = new StringBuilder();
            for (; exc != null; exc = exc.InnerException)
            {
                if (sbld.Length > 0)
                    sbld.Append(Environment.NewLine);
                sbld.Append(exc.Message);
            }
            return sbld.ToString();
        }
    }
}
