/*
 * Model numbers of StreamingConfig.Model that take a segmentation silence timeout (the speech
 * separation setting): StreamingConfigBuilder sets that timeout only for these two.
 */
namespace ZalreLia.Speech.Streaming;

internal static class StreamingModel
{
    public const int Latest = 10;
    public const int LatestEnhanced = 11;
}
