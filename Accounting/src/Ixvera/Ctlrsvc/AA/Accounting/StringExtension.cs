using Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvera.Ctlrsvc.AA.Accounting
{
    internal static class StringExtension
    {
        /// <summary>
        /// A null or empty value is returned unchanged. With separator "," and maxLength 6, a"b
        /// becomes "a""b", which is exactly 6 characters. A value that needs no escaping is only
        /// cut to maxLength.
        /// </summary>
        internal static string EscapeAndTruncate(this string value, string separator, int maxLength)
        {
            Dus.Assert(!string.IsNullOrEmpty(separator), "separator is not initialized");
            Dus.Assert(maxLength >= 2, "maxLength should be 2 or higher");

            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            else if (value.Contains("\"") || value.Contains(separator) || value.Contains("\r\n"))
            {
                // Escape by doubling quotes and surround with our own quotes around value, this is CSV standard
                // 2 quote chars must be reserved since the value will surrounded with 2 quote chars
                string escaped = Truncate(value.Replace("\"", "\"\""), maxLength - 2);
                // An odd number of quotes means the cut split the last doubled quote; its half goes.
                if (escaped.Count(c => c == '"') % 2 != 0)
                {
                    escaped = escaped.Remove(escaped.Length - 1);
                }
                return "\"" + escaped + "\"";
            }
            else
            {
                return Truncate(value, maxLength);
            }
        }

        /// <summary>
        /// Returns null or empty input unchanged. Otherwise it keeps the first maxLength
        /// characters, so "abcdef" with 3 becomes "abc".
        /// </summary>
        internal static string Truncate(this string value, int maxLength)
        {
            Dus.Assert(maxLength >= 0, "maxLength should be 0 or higher");

            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            else if (value.Length > maxLength)
            {
                return value.Substring(0, maxLength);
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Caps numeric fields at 9 characters.
        /// </summary>
        internal static string TruncateNum(this string value)
        {
            return Truncate(value, 9);
        }

        /// <summary>
        /// The removed length is clamped to the end of the string, so "abcdef".ReplaceAt(4, 10,
        /// "XY") gives "abcdXY". The index must still lie within the string.
        /// </summary>
        public static string ReplaceAt(this string str, int index, int length, string replace)
        {
            return str.Remove(index, Math.Min(length, str.Length - index)).Insert(index, replace);
        }
    }
}
