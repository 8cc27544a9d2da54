/*
 * Extension overloads that take a StringComparison for string search and replace. C# binds to a
 * string instance method with the same signature when the framework provides one, so these apply
 * only where it doesn't.
 */
using System.Linq;
using System.Text;

namespace Tvdb
{
    public static class StringCompatibility
    {
        public static bool Contains(this string val, char srch, System.StringComparison stringComparison)
        {
            return val.Contains(srch);
        }

        public static bool Contains(this string val, string srch, System.StringComparison stringComparison)
        {
            return val.IndexOf(srch, stringComparison) != -1;
        }

        /// <summary>
        /// An empty string returns false because IndexOf gives -1.
        /// </summary>
        public static bool StartsWith(this string val, char srch)
        {
            return val.IndexOf(srch) == 0;
        }

        public static int IndexOf(this string val, char srch, System.StringComparison stringComparison)
        {
            return val.IndexOf(srch);
        }

        /// <summary>
        /// Replaces every non-overlapping match from left to right using the given comparison, e.g.
        /// "aXbXc" with X replaced by "-" gives "a-b-c"; with no match the whole string is copied
        /// unchanged.
        /// </summary>
        public static string Replace(this string str, string oldValue, string newValue, System.StringComparison comparison)
        {
            StringBuilder sb = new StringBuilder();

            int previousIndex = 0;
            int index = str.IndexOf(oldValue, comparison);
            while (index != -1)
            {
                sb.Append(str.Substring(previousIndex, index - previousIndex));
                sb.Append(newValue);
                index += oldValue.Length;

                previousIndex = index;
                index = str.IndexOf(oldValue, index, comparison);
            }
            sb.Append(str.Substring(previousIndex));

            return sb.ToString();
        }
    }
}
