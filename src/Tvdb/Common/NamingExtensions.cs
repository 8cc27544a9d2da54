/*
 * Reduces a name to a comparison key: it lowercases and compatibility-decomposes the text, drops
 * accent marks and the characters in Remove, turns each character in Spacers into a space, then
 * collapses repeated spaces and trims the ends.
 */
using System;
using System.Text;

namespace Tvdb.Common
{
    internal static class NamingExtensions
    {
        private const string Remove = "\"'!`?";
        private const string Spacers = "/,.:;\\(){}[]+-_=–*";

        internal static string AsComparableName(this string name)
        {
            return name == null ? null : GetComparableName(name);
        }

        internal static string GetComparableName(string name)
        {
            name = name.ToLower();
            // FormKD splits an accented letter into its base letter plus a combining mark, which
            // the range check below then drops, so "é" ends up as "e".
            name = name.Normalize(NormalizationForm.FormKD);

            var sb = new StringBuilder();

            foreach (var c in name)
            {
                if (c >= 0x2B0 && c <= 0x0333)
                {
                    // skip diacritics
                    continue;
                }

                if (Remove.IndexOf(c) > -1)
                {
                    // skip chars we are removing
                    continue;
                }

                if (Spacers.IndexOf(c) > -1)
                {
                    sb.Append(" ");
                    continue;
                }

                sb.Append(c);
            }

            name = sb.ToString();

            // Remove all double spacing
            string oldValue;
            // Each Replace pass only shortens runs of spaces, so the loop repeats until the length
            // stops changing; "a   b" becomes "a  b", then "a b".
            do
            {
                oldValue = name;
                name = name.Replace("  ", " ");
            } while (name.Length != oldValue.Length);

            return name.Trim();
        }
    }
}
