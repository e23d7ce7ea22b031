/*
 * One recognizer fed by a mixer input: started once for the run, then fed 16 kHz mono PCM16.
 */
namespace ZalreLia.Audio.Mixer;

internal interface IMixerRecognitionSession : IDisposable
{
    Task StartAsync(CancellationToken token);
    void Feed(byte[] pcm16);
}
