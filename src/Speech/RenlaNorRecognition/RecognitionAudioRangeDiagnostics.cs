/*
 * Holds diagnostic values for one recovered audio range as plain mutable fields with no logic:
 * recognizer offsets and durations in milliseconds, raw word timings, voice-activity state, and
 * PCM byte positions of the retained, written, requested and extracted audio.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.Wave;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Speech.RenlaNorRecognition;

/// <summary>救済範囲のQPC/絶対秒とPCM絶対byte座標を保持します。</summary>
internal sealed class RecognitionAudioRangeDiagnostics
{
    internal int Generation;
    internal int OffsetMilliseconds;
    internal int RawDurationValue;
    internal long EndIfDurationIsLengthMilliseconds;
    internal int EndIfDurationIsAbsoluteMilliseconds;
    internal int WordCount;
    internal double? MinimumRawWordStartTime;
    internal double? MaximumRawWordEndTime;
    internal bool SpeechActive;
    internal int ConsecutiveVadOffChunks;
    internal long RetainedPcmStartByte;
    internal long WrittenPcmEndByte;
    internal long RequestedStartByte;
    internal long RequestedEndByte;
    internal int ExtractedPcmBytes;
    internal int LastTenMillisecondsPeak;
    /// <summary>
    /// With these defaults, one second of single-channel PCM is 16000 × 2 = 32,000 bytes, or 32
    /// bytes per millisecond.
    /// </summary>
    internal int SampleRate = 16000;
    internal int BytesPerSample = 2;
    internal bool RangeAvailable;
}
