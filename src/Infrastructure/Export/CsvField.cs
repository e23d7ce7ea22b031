/*
 * Turns values into double-quoted CSV cells and neutralizes a leading formula character.
 */
using System;
using System.Text;
namespace ZalreLia.Infrastructure.Export
{
    internal static class CsvField
    {
        public static string Quote(string value)
        {
            var text = value ?? string.Empty;
            // Leading whitespace, control characters and a BOM are skipped to find the first
            // visible character, so two spaces then =SUM(A1) gains an apostrophe before the
            // spaces, and a"b ends up as "a""b".
            int index = 0;
            while (index < text.Length && (char.IsWhiteSpace(text[index]) || char.IsControl(text[index]) || text[index] == '\uFEFF')) index++;
            if (index < text.Length && "=+-@".IndexOf(text[index]) >= 0) text = "'" + text;
            return $"\"{text.Replace("\"", "\"\"")}\"";
        }
        public static string Join(params string[] values)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Quote(values[i]));
            }
            return sb.ToString();
        }
    }
}
