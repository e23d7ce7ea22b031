/*
 * Stand-in for OpenCC.NET (dictionary-based conversion between Simplified and Traditional Chinese),
 * which cannot be had here along with its dictionaries: every conversion returns the text as given.
 */
namespace OpenCC.NET;

public sealed class OpenChineseConverter
{
    /// <summary>Takes the folder the dictionaries would be read from; none are read.</summary>
    public OpenChineseConverter(string dictionaryDirectory)
    {
    }

    public string ToTraditionalFromSimplified(string text) => text;

    public string ToSimplifiedFromTraditional(string text) => text;

    public string ToHongKongFromSimplified(string text) => text;

    public string ToTaiwanFromSimplified(string text) => text;
}
