/*
 * Maps keywords to media files: FindMatch returns the first entry, in list order, whose trimmed
 * keyword occurs anywhere in the given text.
 */
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using ZalreLia.Enumes;
using ZalreLia.Extensions;

namespace ZalreLia.Models;

public sealed class KeywordMediaSettings
{
    public bool DisplayOnLeft { get; set; } = false;
    public List<KeywordMediaEntry> Entries { get; set; } = new();

    /// <summary>
    /// Both sides are NFKC-normalized and compared case-insensitively, so full-width "ＡＢＣ" in the
    /// text matches keyword "abc". Entries with a blank keyword or media path are skipped, and
    /// blank text or a null list gives null.
    /// </summary>
    internal KeywordMediaEntry? FindMatch(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var normalized = Normalize(text);
        return Entries?.FirstOrDefault(entry => entry != null &&
                                               !string.IsNullOrWhiteSpace(entry.Keyword) &&
                                               !string.IsNullOrWhiteSpace(entry.MediaPath) &&
                                               normalized.Contains(Normalize(entry.Keyword.Trim()), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// String.Normalize throws ArgumentException on invalid Unicode such as a lone surrogate. In
    /// that case the text is matched unnormalized.
    /// </summary>
    private static string Normalize(string text)
    {
        try
        {
            return text.Normalize(NormalizationForm.FormKC);
        }
        catch (ArgumentException)
        {
            return text;
        }
    }
}

public sealed class KeywordMediaEntry
{
    /// <summary>
    /// A new 32-hex-digit GUID without hyphens is generated for every instance.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Keyword { get; set; } = string.Empty;
    public string MediaPath { get; set; } = string.Empty;
}
