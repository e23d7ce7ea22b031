/*
 * Runs regular expression checks that count a match timeout as no match, and tests whether text is
 * made only of Hiragana and Katakana.
 */
using System;
using System.Text.RegularExpressions;

namespace ZalreLia.Infrastructure.Validation
{
    internal static class RegexPolicy
    {
        internal static readonly TimeSpan InputTimeout = TimeSpan.FromMilliseconds(100);
        internal static readonly TimeSpan DisplayTimeout = TimeSpan.FromMilliseconds(50);
        internal static readonly TimeSpan DocumentTimeout = TimeSpan.FromSeconds(1);

        internal static bool IsMatch(string input, string pattern)
        {
            // InputTimeout caps this match at 100 ms; a timeout returns false instead of throwing.
            try { return Regex.IsMatch(input, pattern, RegexOptions.None, InputTimeout); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        internal static bool IsMatch(Regex regex, string input)
        {
            // The timeout set on the passed Regex applies here, not InputTimeout.
            try { return regex.IsMatch(input); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        internal static bool IsKanaWord(string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // One trailing "\n" is skipped, so "かな\n" passes. Any character outside U+3040–U+30FF,
            // such as "1", fails, and an empty string passes.
            int length = value.EndsWith("\n", StringComparison.Ordinal) ? value.Length - 1 : value.Length;
            for (int i = 0; i < length; i++)
                if (value[i] < '\u3040' || value[i] > '\u30ff') return false;
            return true;
        }
    }
}
