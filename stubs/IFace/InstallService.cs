// Stand-in for the host's installation services: the installation flags and the logical string
// comparer that the accounting part uses.
using System.Collections.Generic;

namespace Ixvera.Services.InstallService
{
    public static class PRISMAsyncEnvironment
    {
        /// <summary>
        /// Set on a test installation with a frozen clock; never on this host.
        /// </summary>
        public static bool IsFatCep { get { return false; } }
    }
}

namespace Ixvera.Stushd.InstallService
{
    /// <summary>
    /// Compares strings with runs of digits taken by value, so "file9" sorts before "file10".
    /// </summary>
    public sealed class StringLogicalComparer : IComparer<string>
    {
        public static readonly StringLogicalComparer DefaultZeroesFirst = new StringLogicalComparer();

        public int Compare(string x, string y)
        {
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int startX = i, startY = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    string digitsX = x.Substring(startX, i - startX).TrimStart('0');
                    string digitsY = y.Substring(startY, j - startY).TrimStart('0');
                    int result = digitsX.Length != digitsY.Length ? digitsX.Length.CompareTo(digitsY.Length) : string.CompareOrdinal(digitsX, digitsY);
                    if (result == 0)
                    {
                        // Equal values: more leading zeroes first.
                        result = (j - startY).CompareTo(i - startX);
                    }
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    int result = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (result != 0)
                    {
                        return result;
                    }
                    i++;
                    j++;
                }
            }
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
