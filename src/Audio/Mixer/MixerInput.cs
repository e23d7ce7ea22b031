/*
 * One saved mixer input: which WASAPI endpoint channel it captures (or which meeting participant
 * it shows), its strip position, recognition gain and mute, crosstalk sensitivity, AEC choice and
 * reference delay, recognition and translation languages, and how its captions are drawn.
 * MixerConfiguration validates these values; Clone copies every field.
 */
using System.Xml.Serialization;

namespace ZalreLia.Audio.Mixer;

/// <summary>Source of a mixer input; the numbers are the strip's kind selector indexes.</summary>
public enum MixerInputKind
{
    Microphone,
    RenderLoopback,
    Participant
}

/// <summary>Capture backend of a mixer input.</summary>
public enum MixerCaptureBackend
{
    Wasapi
}

[XmlType]
public sealed class MixerInput
{
    public MixerInputKind Kind { get; set; }
    /// <summary>Strip position 0 to 4; null takes the input's index in the list.</summary>
    public int? UiSlot { get; set; }
    public MixerCaptureBackend Backend { get; set; } = MixerCaptureBackend.Wasapi;
    public string EndpointId { get; set; } = string.Empty;
    /// <summary>Device channel; -1 mixes every channel of a render loopback.</summary>
    public int ChannelIndex { get; set; }
    public bool Muted { get; set; }
    public double GainDecibels { get; set; }
    public double CrosstalkSensitivityDecibels { get; set; }
    public bool AecEnabled { get; set; }
    public int ReferenceDelayMilliseconds { get; set; }
    /// <summary>LangEnumes value; null follows the common recognition language.</summary>
    public int? RecognitionLanguage { get; set; }
    /// <summary>LangEnumes value; null follows the common setting and -1 means no translation.</summary>
    public int? TranslationLanguage { get; set; }
    public string SpeakerName { get; set; } = string.Empty;
    public string? SpeakerIconPngBase64 { get; set; }
    public string? ParticipantUserCode { get; set; }
    public double? TextSize { get; set; }
    public string? TextColor { get; set; }
    /// <summary>Null follows the recognition window's common font.</summary>
    public string? TextFont { get; set; }

    public MixerInput Clone() => (MixerInput)MemberwiseClone();
}
