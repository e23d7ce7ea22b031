/*
 * Stand-in for NTextCat (n-gram language identification with a trained profile), which no registry
 * serves here. It reads no profile: Identify ranks languages by the script of the text's letters,
 * each script standing for one language (kana for Japanese, Han alone for Chinese, Hangul for
 * Korean, Latin for English, ...), the language with the largest share of letters first.
 */
namespace NTextCat;

public sealed class LanguageInfo
{
    internal LanguageInfo(string iso639_3) => Iso639_3 = iso639_3;

    public string Iso639_3 { get; }
}

public sealed class RankedLanguageIdentifierFactory
{
    /// <summary>Builds the identifier; the script ranking needs nothing from the profile file.</summary>
    public RankedLanguageIdentifier Load(string path) => new();
}

public sealed class RankedLanguageIdentifier
{
    internal RankedLanguageIdentifier()
    {
    }

    /// <summary>
    /// The languages whose script the text's letters are in, best first, each with the share of
    /// letters against it (0 best, 1 worst). Text without letters gives none.
    /// </summary>
    public IEnumerable<(LanguageInfo, double)> Identify(string text)
    {
        var counts = new Dictionary<string, int>();
        var kana = false;
        foreach (var c in text)
        {
            var language = LanguageOf(c);
            if (language is null) continue;
            kana |= language == "jpn";
            counts[language] = counts.GetValueOrDefault(language) + 1;
        }
        // Han characters beside kana are Japanese kanji.
        if (kana && counts.Remove("zho", out var han)) counts["jpn"] += han;
        var total = counts.Values.Sum();
        return counts.OrderByDescending(count => count.Value)
            .Select(count => (new LanguageInfo(count.Key), 1 - (double)count.Value / total))
            .ToList();
    }

    private static string? LanguageOf(char c) => c switch
    {
        >= '\u3041' and <= '\u30FF' or >= '\uFF66' and <= '\uFF9F' => "jpn",
        >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' => "zho",
        >= '\uAC00' and <= '\uD7AF' or >= '\u1100' and <= '\u11FF' or >= '\u3130' and <= '\u318F' => "kor",
        >= '\u0E00' and <= '\u0E7F' => "tha",
        >= '\u0E80' and <= '\u0EFF' => "lao",
        >= '\u1780' and <= '\u17FF' => "khm",
        >= '\u1000' and <= '\u109F' => "mya",
        >= '\u0D80' and <= '\u0DFF' => "sin",
        >= '\u0900' and <= '\u097F' => "hin",
        >= '\u0400' and <= '\u04FF' => "rus",
        >= '\u0600' and <= '\u06FF' => "ara",
        _ when char.IsLetter(c) && c <= '\u024F' || c is >= '\uFF21' and <= '\uFF5A' && char.IsLetter(c) => "eng",
        _ => null
    };
}
