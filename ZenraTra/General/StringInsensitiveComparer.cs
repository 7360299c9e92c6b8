/*
 * Case-insensitive string equality for hashed collections such as dictionaries, compared ordinally
 * so the current culture never changes the result.
 */
using System;
using System.Collections.Generic;

namespace ZenraTra.General
{
    /// <summary>
    /// Compares strings without regard to case.
    /// </summary>
    public class StringInsensitiveComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string s)
        {
            // Equal hashes for strings that Equals matches, such as "Host" and "HOST", so they
            // land in the same bucket.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(s);
        }
    }
}
