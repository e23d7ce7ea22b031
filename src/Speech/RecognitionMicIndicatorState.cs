/*
 * Holds one immutable snapshot of the tray microphone indicator: drawing scale, whether
 * recognition is running, drawing mode and input level, all fixed by the constructor.
 */
namespace ZalreLia.Speech;

/// <summary>音声認識トレイ上の小型マイク表示の状態です。</summary>
public sealed class RecognitionMicIndicatorState
{
    /// <summary>小型マイク表示の状態を生成します。</summary>
    public RecognitionMicIndicatorState(
        double scale,
        bool isActive,
        RecognitionMicIndicatorMode mode = RecognitionMicIndicatorMode.Idle,
        double dbfs = double.NegativeInfinity)
    {
        Scale = scale;
        IsActive = isActive;
        Mode = mode;
        // The default of negative infinity dBFS is the level of digital silence and is used when
        // no level is given.
        Dbfs = dbfs;
    }

    /// <summary>アイコンを描画する倍率です。</summary>
    public double Scale { get; }

    /// <summary>認識が稼働中かどうかです。</summary>
    public bool IsActive { get; }

    /// <summary>描画モードです。</summary>
    public RecognitionMicIndicatorMode Mode { get; }

    /// <summary>現在の入力レベルのdBFS値です。</summary>
    public double Dbfs { get; }
}
