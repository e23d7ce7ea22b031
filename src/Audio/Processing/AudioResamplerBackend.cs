/*
 * Chooses the resampler AudioPipelineBuilder puts into a capture chain: NAudio's managed WDL
 * resampler or the Media Foundation resampler.
 */
namespace ZalreLia.Audio.Processing;

internal enum AudioResamplerBackend
{
    Wdl,
    MediaFoundation
}
