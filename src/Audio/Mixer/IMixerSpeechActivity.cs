/*
 * Per-slot speech detector over 20 ms, 16 kHz mono PCM16 frames; Reset drops one slot's state
 * or, with null, every slot's.
 */
namespace ZalreLia.Audio.Mixer;

internal interface IMixerSpeechActivity : IDisposable
{
    bool HasSpeech(int slot, byte[] frame);
    void Reset(int? slot = null);
}
