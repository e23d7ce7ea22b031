/*
 * Picks the OpenCC conversion direction: simplified to traditional, Hong Kong or Taiwan forms, or
 * traditional to simplified.
 */
namespace ZalreLia.Speech.Text;

/// <summary>
/// OpenCCの用語変換方式を表す。
/// </summary>
internal enum OpenCCMode
{
    SimplifiedToTraditional,
    TraditionalToSimplified,
    SimplifiedToHongKong,
    SimplifiedToTaiwan
}
