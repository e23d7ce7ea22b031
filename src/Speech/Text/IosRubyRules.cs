/*
 * Builds reading annotations over caption text in three stages that share only the static regexes
 * and the replacement table. User dictionary entries become placeholder-protected spans. Tokenizer
 * output becomes per-token spans, with readings split so they cover only the kanji between leading
 * or trailing kana. ReplaceReadings writes any set of spans as ｜base《reading》 markup, rewrites
 * that markup with rules and parses spans back out. The rule table is read from an embedded plist
 * when the class is first used.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ZalreLia.Speech.Text;

/// <summary>
/// Start and Length are UTF-16 offsets into the caption. A Reading of a single space marks a kanji
/// token with no reading; ReplaceReadings drops it unless a rule supplies one.
/// </summary>
public sealed record RubySpan(int Start, int Length, string Reading);

internal static partial class IosRubyRules
{
    internal const int TextLimit = 500;

    /// <summary>
    /// Counted in text elements: user readings must be shorter than this, while token readings and
    /// unread surfaces may equal it.
    /// </summary>
    internal const int ReadingLimit = 10;

    /// <summary>
    /// A Reading of "*" is treated as no reading at all.
    /// </summary>
    internal sealed record Token(int Start, string Surface, string Reading, string PartOfSpeech);

    internal sealed record UserEntry(string Word, string Reading);

    internal sealed record Replacement(string Search, string Value);

    /// <summary>
    /// Matches if any single character is in the set, so callers reject a whole word that contains
    /// one Latin letter, digit, circled number or listed symbol.
    /// </summary>
    [GeneratedRegex(@"[a-zA-Z0-9①-⑨!#$%&@αβγ()]")]
    private static partial Regex CreateAlphanumeric();

    [GeneratedRegex("^[ぁ-ゞー]+$")]
    private static partial Regex CreateHiragana();

    /// <summary>
    /// Each of these three patterns needs non-empty kanji and kana runs that make up the whole
    /// word, so a kanji–kana–kanji word matches none of them.
    /// </summary>
    [GeneratedRegex("^([一-鿿]+)([\u3040-ゟ]+)$")]
    private static partial Regex CreateKanjiThenKana();

    [GeneratedRegex("^([\u3040-ゟ]+)([一-鿿]+)$")]
    private static partial Regex CreateKanaThenKanji();

    [GeneratedRegex("^([\u3040-ゟー]+)([一-鿿]+)([\u3040-ゟー]+)$")]
    private static partial Regex CreateKanaKanjiKana();

    private static readonly Regex Alphanumeric = CreateAlphanumeric();
    private static readonly Regex Hiragana = CreateHiragana();
    private static readonly Regex KanjiThenKana = CreateKanjiThenKana();
    private static readonly Regex KanaThenKanji = CreateKanaThenKanji();
    private static readonly Regex KanaKanjiKana = CreateKanaKanjiKana();
    private static readonly Replacement[] Replacements = LoadReplacements();

    /// <summary>
    /// Counts text elements, so a surrogate-pair kanji counts as one.
    /// </summary>
    internal static int CharacterCount(string text) => StringInfo.ParseCombiningCharacters(text).Length;

    /// <summary>
    /// Takes a code point rather than a char, so the last range, which lies beyond the BMP, is only
    /// recognised when callers enumerate runes.
    /// </summary>
    internal static bool IsKanji(int c) =>
        c is 0x3005 or 0x3007 or 0x303B or
        >= 0x3400 and <= 0x9FFF or
        >= 0xF900 and <= 0xFAFF or
        >= 0x00020000 and <= 0x0002FFFF;

    /// <summary>
    /// Returns false for an empty string.
    /// </summary>
    private static bool AllKanji(string text) =>
        text.Length > 0 && text.EnumerateRunes().All(r => IsKanji(r.Value));

    /// <summary>
    /// Shifts each katakana from ァ to ヶ down by 0x60, so カ (U+30AB) becomes か (U+304B). ー and other
    /// characters pass through, and the two katakana iteration marks are mapped separately.
    /// </summary>
    internal static string ToHiragana(string text)
    {
        var builder = new StringBuilder();
        foreach (var c in text)
            builder.Append(c is >= 'ァ' and <= 'ヶ' ? (char)(c - 0x0060) : c);
        return builder.ToString().Replace('ヽ', 'ゝ').Replace('ヾ', 'ゞ');
    }

    /// <summary>
    /// Returns an empty array when the group is null, disabled or has no dictionary. Zero-width
    /// spaces are stripped before the checks. A word is skipped if it contains any Alphanumeric
    /// character, is all hiragana, or starts with [ or {.
    /// </summary>
    internal static UserEntry[] UserEntries(ZalreLia.Models.DictionaryGroup? group)
    {
        if (group?.enable != true || group.dictionary is null) return [];
        var entries = new List<UserEntry>();
        foreach (var item in group.dictionary)
        {
            if (item?.enable != true) continue;
            var word = item.word?.Replace("\u200B", "");
            if (string.IsNullOrEmpty(word) || Alphanumeric.IsMatch(word) || Hiragana.IsMatch(word)
                || word.StartsWith("[") || word.StartsWith("{")) continue;
            // Readings may list comma-separated alternatives. The first that is all hiragana is
            // used, and an entry without one is dropped.
            var reading = (item.reading ?? "").Replace("\u200B", "").Split(',')
                .FirstOrDefault(r => Hiragana.IsMatch(r));
            if (reading != null && CharacterCount(reading) < ReadingLimit)
                entries.Add(new UserEntry(word, reading));
        }
        return [.. entries];
    }

    /// <summary>
    /// Entries are applied in order, so an earlier word claims text before a later overlapping one.
    /// map[k] is the original index of protected character k, or -1 inside a placeholder. The
    /// returned spans use original coordinates.
    /// </summary>
    internal static (string Text, int[] Map, RubySpan[] Spans) ProtectUserWords(string text, UserEntry[] entries)
    {
        var protectedText = text;
        var map = Enumerable.Range(0, text.Length).ToList();
        var spans = new List<RubySpan>();
        var index = 0;
        foreach (var entry in entries)
        {
            string placeholder;
            // Each entry gets its own number, and any number whose placeholder already occurs in
            // the caption is skipped.
            do
            {
                placeholder = "【" + (index++).ToString("D4", CultureInfo.InvariantCulture) + "】";
            }
            while (text.Contains(placeholder, StringComparison.Ordinal));

            var start = 0;
            int found;
            while ((found = protectedText.IndexOf(entry.Word, start, StringComparison.Ordinal)) >= 0)
            {
                // A match that overlaps an earlier placeholder is left alone.
                if (map.GetRange(found, entry.Word.Length).Any(i => i < 0))
                {
                    start = found + entry.Word.Length;
                    continue;
                }

                // Example: text 東京都 with entry 東京 becomes 【0000】都, with map [-1,-1,-1,-1,-1,-1,2]
                // and span (0, 2, reading).
                var originalStart = map[found];
                spans.Add(new RubySpan(originalStart, entry.Word.Length, entry.Reading));
                protectedText = protectedText.Remove(found, entry.Word.Length).Insert(found, placeholder);
                map.RemoveRange(found, entry.Word.Length);
                map.InsertRange(found, Enumerable.Repeat(-1, placeholder.Length));
                start = found + placeholder.Length;
            }
        }
        return (protectedText, [.. map], [.. spans]);
    }

    internal static RubySpan[] TokenSpans(IReadOnlyList<Token> tokens)
    {
        var spans = new List<RubySpan>();
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            var surface = token.Surface;
            if (surface.Any(c => c is >= '０' and <= '９')) continue;
            if (surface.EnumerateRunes().Any(r => Rune.GetUnicodeCategory(r) is
                UnicodeCategory.MathSymbol or UnicodeCategory.CurrencySymbol
                or UnicodeCategory.ModifierSymbol or UnicodeCategory.OtherSymbol)) continue;

            // A one-character token is kept only if it is the sole token or has an all-kanji
            // neighbour. The first token needs an all-kanji next token, a middle token may use
            // either neighbour, and the last token needs the previous one. 今, 年, 月 and | are
            // always skipped.
            if (CharacterCount(surface) == 1)
            {
                if (!((i != 0 || tokens.Count <= 1 || AllKanji(tokens[i + 1].Surface)) &&
                    (i <= 0 || i >= tokens.Count - 1 || AllKanji(tokens[i - 1].Surface) || AllKanji(tokens[i + 1].Surface)) &&
                    (i <= 0 || i != tokens.Count - 1 || AllKanji(tokens[i - 1].Surface)) &&
                    surface is not ("今" or "年" or "月" or "|"))) continue;
            }

            var reading = token.Reading == "*" ? null : token.Reading;
            if (!string.IsNullOrEmpty(reading) && JapaneseRubyReader.ContainsKanji(surface))
            {
                // A word that fits a split pattern ends here even if AddSplit adds nothing. Other
                // kanji and hiragana mixes fall through and may get a whole-word span.
                if (surface.Any(c => c is >= '\u3040' and <= 'ゟ'))
                {
                    var match = KanjiThenKana.Match(surface);
                    if (match.Success)
                    {
                        AddSplit(spans, token, reading, 0, match.Groups[2].Value, match.Groups[1].Value);
                        continue;
                    }
                    match = KanaThenKanji.Match(surface);
                    if (match.Success)
                    {
                        AddSplit(spans, token, reading, match.Groups[1].Value.Length, "", match.Groups[2].Value);
                        continue;
                    }
                    match = KanaKanjiKana.Match(surface);
                    if (match.Success)
                    {
                        AddSplit(spans, token, reading, match.Groups[1].Value.Length, match.Groups[3].Value, match.Groups[2].Value);
                        continue;
                    }
                }
            }

            if (token.PartOfSpeech == "記号" || Alphanumeric.IsMatch(surface)) continue;
            if (surface.Any(c => c is >= 'ァ' and <= 'ヾ' || "、。？！「」（）".Contains(c)) ||
                Hiragana.IsMatch(surface)) continue;
            if (!JapaneseRubyReader.ContainsKanji(surface)) continue;

            // With no reading, a kanji token that has a part of speech and is short enough gets a
            // one-space reading.
            if (string.IsNullOrEmpty(reading))
            {
                if (token.PartOfSpeech != null && CharacterCount(surface) <= ReadingLimit)
                    spans.Add(new RubySpan(token.Start, surface.Length, " "));
                continue;
            }

            // A reading that already contains the surface is dropped. Otherwise only its first
            // comma-separated alternative is used.
            var hiragana = ToHiragana(reading);
            if (hiragana.Contains(surface, StringComparison.Ordinal)) continue;
            hiragana = hiragana.Split(',')[0];
            if (hiragana.Length == 0 || CharacterCount(hiragana) > ReadingLimit ||
                JapaneseRubyReader.ContainsKanji(hiragana)) continue;
            var prolonged = reading.IndexOf('ー');
            if (prolonged >= 0 && prolonged < hiragana.Length &&
                surface == hiragana.Remove(prolonged, 1).Insert(prolonged, "ー")) continue;
            spans.Add(new RubySpan(token.Start, surface.Length, hiragana));
        }
        return [.. spans];
    }

    /// <summary>
    /// Cuts as many text elements from the reading as the surface's kana prefix and suffix contain.
    /// Example: 食べる read タベル, with an empty prefix and suffix べる: indices has 3 entries,
    /// readingStart is 0 and readingEnd is 1, so タ becomes た and the span covers 食 at token.Start
    /// with length 1.
    /// </summary>
    private static void AddSplit(
        List<RubySpan> spans,
        Token token,
        string reading,
        int prefixLength,
        string suffix,
        string kanji)
    {
        var prefix = token.Surface[..prefixLength];
        var indices = StringInfo.ParseCombiningCharacters(reading);
        var readingStart = CharacterCount(prefix);
        var readingEnd = indices.Length - CharacterCount(suffix);
        // A reading no longer than the surrounding kana leaves an empty range and adds no span.
        if (readingStart >= readingEnd || readingStart < 0 || readingEnd > indices.Length) return;
        var start = indices[readingStart];
        // indices holds only element starts, so the last element ends at the reading's length.
        var length = (readingEnd == indices.Length ? reading.Length : indices[readingEnd]) - start;
        var split = ToHiragana(reading.Substring(start, length));
        if (!JapaneseRubyReader.ContainsKanji(split))
            spans.Add(new RubySpan(token.Start + prefixLength, kanji.Length, split));
    }

    /// <summary>
    /// Reads the dict children as alternating key and value elements, with the key as search text,
    /// so the dict must hold an even number of children. A missing resource throws, and because
    /// this runs in a static initializer the error surfaces the first time the class is used.
    /// </summary>
    private static Replacement[] LoadReplacements()
    {
        using var stream = typeof(IosRubyRules).Assembly
            .GetManifestResourceStream("ZalreLia.Speech.Text.Rules.readingReplaceWords.plist")
            ?? throw new InvalidOperationException("Missing iOS ruby rules resource");
        // The plist DOCTYPE is skipped rather than processed, and no external resource is
        // resolved.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(stream, settings);
        var entries = XDocument.Load(reader).Root!.Element("dict")!.Elements().ToArray();
        var replacements = new List<Replacement>();
        for (var i = 0; i < entries.Length; i += 2)
            replacements.Add(new Replacement(entries[i].Value, entries[i + 1].Value));
        return [.. replacements];
    }

    internal static RubySpan[] ReplaceReadings(string text, RubySpan[] spans) =>
        ReplaceReadings(text, spans, Replacements);

    /// <summary>
    /// Writes spans in start order as ｜base《reading》, while map records each caption character's
    /// original index and -1 for markup. Rules run in list order. Each rule sees the output of
    /// earlier rules but never rescans its own replacement.
    /// </summary>
    internal static RubySpan[] ReplaceReadings(string text, RubySpan[] spans, IReadOnlyList<Replacement> rules)
    {
        var annotated = new StringBuilder();
        var map = new List<int>();
        void AddMarkup(string value)
        {
            annotated.Append(value);
            map.AddRange(Enumerable.Repeat(-1, value.Length));
        }
        var cursor = 0;
        foreach (var span in spans.OrderBy(s => s.Start))
        {
            for (; cursor < span.Start; cursor++) { annotated.Append(text[cursor]); map.Add(cursor); }
            AddMarkup("｜");
            var end = span.Start + span.Length;
            for (; cursor < end; cursor++) { annotated.Append(text[cursor]); map.Add(cursor); }
            AddMarkup("《" + span.Reading + "》");
        }
        for (; cursor < text.Length; cursor++) { annotated.Append(text[cursor]); map.Add(cursor); }
        var result = annotated.ToString();
        foreach (var rule in rules)
        {
            var start = 0;
            int found;
            while ((found = result.IndexOf(rule.Search, start, StringComparison.Ordinal)) >= 0)
            {
                // A match must begin on a markup character, typically ｜, so rules never fire on
                // unannotated caption text.
                if (map[found] >= 0) { start = found + rule.Search.Length; continue; }
                var original = map.GetRange(found, rule.Search.Length).Where(i => i >= 0).ToArray();
                // The replacement must keep the matched base characters; if it does not, this
                // occurrence is skipped.
                var replacementMap = MapReplacement(rule.Value, text, original);
                if (replacementMap == null) { start = found + rule.Search.Length; continue; }
                result = result.Remove(found, rule.Search.Length).Insert(found, rule.Value);
                map.RemoveRange(found, rule.Search.Length);
                map.InsertRange(found, replacementMap);
                start = found + rule.Value.Length;
            }
        }
        // Example: 明日 with span (0,2,あした) becomes ｜明日《あした》 with map [-1,0,1,-1,…]. A rule
        // rewriting it to ｜明日《あす》 parses back to span (0,2,あす).
        var emitted = new List<RubySpan>();
        for (var i = 0; i < result.Length; i++)
        {
            if (result[i] != '｜' || map[i] >= 0) continue;
            var start = -1;
            var end = -1;
            var j = i + 1;
            for (; j < result.Length && (result[j] != '《' || map[j] >= 0); j++)
            {
                // A second markup ｜ before 《 abandons this attempt, and the later ｜ is examined
                // when the outer loop reaches it.
                if (result[j] == '｜' && map[j] < 0) break;
                if (map[j] < 0) continue;
                if (start < 0) start = map[j];
                end = map[j];
            }
            if (j >= result.Length || result[j] != '《' || map[j] >= 0) continue;
            var reading = result.IndexOf('》', j + 1);
            if (reading < 0 || map[reading] >= 0) continue;
            var value = result.Substring(j + 1, reading - j - 1);
            // Length runs from the first to the last mapped base character, inclusive. A blank
            // reading, such as an unfilled one-space reading, emits nothing.
            if (start >= 0 && !string.IsNullOrWhiteSpace(value))
                emitted.Add(new RubySpan(start, end - start + 1, value));
            i = reading;
        }
        return [.. emitted];
    }

    /// <summary>
    /// Matches the replacement's visible characters (those outside 《》 and not ｜) in order against
    /// the matched caption characters and returns their original indices. Readings, markup and
    /// extra whitespace map to -1. Any other mismatch, or caption characters left unmatched,
    /// returns null.
    /// </summary>
    private static int[]? MapReplacement(string value, string text, int[] original)
    {
        var mapped = Enumerable.Repeat(-1, value.Length).ToArray();
        var source = 0;
        var protectedText = false;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c == '《') { protectedText = true; continue; }
            if (c == '》') { protectedText = false; continue; }
            if (protectedText || c == '｜') continue;
            if (source < original.Length && c == text[original[source]])
                mapped[i] = original[source++];
            else if (!char.IsWhiteSpace(c))
                return null;
        }
        return source == original.Length ? mapped : null;
    }
}
