/*
 * Wraps a single lazily created OpenCC converter shared by every conversion mode; the four named
 * helpers only choose a mode for Convert.
 */
using System.Threading;
using OpenCC.NET;

namespace ZalreLia.Speech.Text;

internal static class OpenCCHelper
{
    /// <summary>
    /// Created on first use from the path opencc-dictionary; ExecutionAndPublication builds it
    /// exactly once across threads, and a constructor exception is cached and rethrown on every
    /// later access.
    /// </summary>
    private static readonly Lazy<OpenChineseConverter> _converter = new(() => new OpenChineseConverter("opencc-dictionary"), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <param name="mode">转换模式</param>
    /// <param name="text">要转换的字符串</param>
    /// <returns>转换后的字符串</returns>
    public static string Convert(OpenCCMode mode, string text)
    {
        // Null and empty input come back unchanged, without creating the converter.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var converter = _converter.Value;
        // A mode outside the four handled cases throws ArgumentOutOfRangeException.
        return mode switch
        {
            OpenCCMode.SimplifiedToTraditional => converter.ToTraditionalFromSimplified(text),
            OpenCCMode.TraditionalToSimplified => converter.ToSimplifiedFromTraditional(text),
            OpenCCMode.SimplifiedToHongKong => converter.ToHongKongFromSimplified(text),
            OpenCCMode.SimplifiedToTaiwan => converter.ToTaiwanFromSimplified(text),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };
    }

    public static string ToTraditionalFromSimplified(string text) =>
        Convert(OpenCCMode.SimplifiedToTraditional, text);

    public static string ToHongKongFromSimplified(string text) =>
        Convert(OpenCCMode.SimplifiedToHongKong, text);

    public static string ToSimplifiedFromTraditional(string text) =>
        Convert(OpenCCMode.TraditionalToSimplified, text);

    public static string ToTaiwanFromSimplified(string text) =>
        Convert(OpenCCMode.SimplifiedToTaiwan, text);
}
