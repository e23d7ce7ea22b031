/*
 * Reads a delimited text file into rows of fields. A field may be wrapped in double quotes, inside
 * which the separator and line breaks are kept and a doubled quote stands for one quote. Blank
 * lines are skipped.
 */
using System.Text;

namespace ZalreLia.Infrastructure.Storage;

internal sealed class CsvHelper
{
    private readonly char separator;

    public CsvHelper(char separator)
    {
        this.separator = separator;
    }

    public List<string[]> Rows { get; } = new();

    /// <summary>
    /// Replaces Rows with the file's rows. hasHeader true leaves the first row out. The encoding
    /// follows the file's byte-order mark and is UTF-8 without one.
    /// </summary>
    public void FileOpen(string path, bool hasHeader)
    {
        var rows = Parse(File.ReadAllText(path));
        Rows.Clear();
        Rows.AddRange(hasHeader ? rows.Skip(1) : rows);
    }

    private List<string[]> Parse(string text)
    {
        var rows = new List<string[]>();
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == separator) { fields.Add(field.ToString()); field.Clear(); }
            else if (c == '\r' || c == '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRow();
            }
            else field.Append(c);
        }
        EndRow();
        return rows;

        void EndRow()
        {
            fields.Add(field.ToString());
            field.Clear();
            if (fields.Count > 1 || fields[0].Length > 0) rows.Add(fields.ToArray());
            fields.Clear();
        }
    }
}
