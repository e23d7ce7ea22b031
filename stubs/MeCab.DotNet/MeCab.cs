/*
 * Stand-in for MeCab.DotNet (the MeCab morphological analyser with its dictionaries), which cannot
 * be had here. It reads no dictionary: a text is cut into word-like runs of one kind of character
 * (kanji, hiragana, katakana, letters, digits; each symbol on its own, spaces dropped), one node per
 * run with its surface and character type, and with no dictionary features.
 */
namespace MeCab;

public enum MeCabLatticeLevel { One = 1 }

public sealed class MeCabParam
{
    public string? DicDir { get; set; }
    public string[]? UserDic { get; set; }
}

public sealed class MeCabNode
{
    internal MeCabNode(string surface, uint charType)
    {
        Surface = surface;
        CharType = charType;
    }

    public string Surface { get; }

    /// <summary>The dictionary features; empty, as no dictionary is read.</summary>
    public string Feature => string.Empty;

    /// <summary>2 kanji, 3 symbol, 4 digits, 5 letters, 6 hiragana, 7 katakana.</summary>
    public uint CharType { get; }

    public MeCabNode? Next { get; internal set; }
}

public sealed class MeCabTagger : IDisposable
{
    private MeCabTagger()
    {
    }

    public MeCabLatticeLevel LatticeLevel { get; set; }

    public static MeCabTagger Create(MeCabParam param) => new();

    public IEnumerable<MeCabNode> ParseToNodes(string text)
    {
        for (var node = Parse(text); node is not null; node = node.Next) yield return node;
    }

    /// <summary>The best parses, best first: here the one parse there is, as its first node.</summary>
    public IEnumerable<MeCabNode> ParseNBestToNode(string text)
    {
        if (Parse(text) is { } first) yield return first;
    }

    public void Dispose()
    {
    }

    private static MeCabNode? Parse(string text)
    {
        MeCabNode? first = null, last = null;
        var start = 0;
        while (start < text.Length)
        {
            var type = TypeOf(text[start]);
            var end = start + 1;
            if (type != 3)
                while (end < text.Length && TypeOf(text[end]) == type) end++;
            if (type != 1)
            {
                var node = new MeCabNode(text[start..end], type);
                if (last is null) first = node;
                else last.Next = node;
                last = node;
            }
            start = end;
        }
        return first;
    }

    private static uint TypeOf(char c) => c switch
    {
        _ when char.IsWhiteSpace(c) => 1,
        >= '\u3041' and <= '\u309F' => 6,
        >= '\u30A0' and <= '\u30FF' or >= '\u31F0' and <= '\u31FF' or >= '\uFF66' and <= '\uFF9F' => 7,
        >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' or >= '\uF900' and <= '\uFAFF' or '\u3005' or '\u3006' => 2,
        _ when char.IsDigit(c) => 4,
        _ when char.IsLetter(c) => 5,
        _ => 3
    };
}
