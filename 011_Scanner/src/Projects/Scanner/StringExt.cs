/*
 * Adds a Replace with a StringComparison argument, used by the scanner to strip the 'dlcpacks:'
 * prefix without regard to case.
 */
using System;
using System.Text;

namespace AddonScanner
{
    internal static class StringExt
    {
        // .NET Framework kamu tidak punya overload Replace(string, string, StringComparison)
        // jadi kita sediakan manual biar compile aman.
        public static string Replace(this string source, string oldValue, string newValue, StringComparison comparison)
        {
            // An empty oldValue returns source unchanged, which avoids an endless loop on
            // zero-length matches.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(oldValue))
                return source;

            int start = 0;
            int idx;
            var sb = new StringBuilder();

            // Copies the text between matches and appends newValue; 'DLCPACKS:/x' with an empty
            // newValue gives '/x'.
            while ((idx = source.IndexOf(oldValue, start, comparison)) >= 0)
            {
                sb.Append(source, start, idx - start);
                sb.Append(newValue);
                start = idx + oldValue.Length;
            }

            sb.Append(source, start, source.Length - start);
            return sb.ToString();
        }
    }
}
