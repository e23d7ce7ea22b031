/*
 * Holds the mixer's user settings and checks them before use. Validate demands a runnable setup:
 * at least one input, chosen endpoints, and a speaker output as AEC reference when any microphone
 * uses AEC. ValidateForEditing relaxes those readiness checks so a half-finished setup can be
 * kept. Both run audio inputs first and then participant display sources through one shared set of
 * uniqueness checks on endpoint channels, strip positions, participant codes and speaker names.
 * They throw ArgumentException with a user-facing message at the first failure.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using ZalreLia.Enumes;

namespace ZalreLia.Audio.Mixer;

/// <summary>User-editable Mixer setup.</summary>
[XmlType]
public sealed class MixerConfiguration
{
    /// <summary>
    /// Counts audio and participant inputs together, and also bounds an explicit UiSlot to 0
    /// through 4.
    /// </summary>
    public const int MaximumInputs = 5;
    public const double MinimumSensitivity = -20.0, MaximumSensitivity = 20.0;
    /// <summary>Recognition gain range that Validate accepts.</summary>
    public const double MinGainDecibels = -30, MaxGainDecibels = 12;
    /// <summary>Mixer PCM is 16 kHz mono; crosstalk windows advance by the spectral mask's hop.</summary>
    public const int SampleRate = MixerSpectralMask.Rate, FftStep = MixerSpectralMask.Hop;

    private MixerCrosstalkMode? crosstalkMode;

    /// <summary>
    /// Maps NaN or infinity to 0 and pins finite values to the ±20 dB range, so 35 becomes 20 and
    /// -50 becomes -20.
    /// </summary>
    public static double ClampSensitivity(double value)
    {
        if (!double.IsFinite(value)) return 0;
        return Math.Clamp(value, MinimumSensitivity, MaximumSensitivity);
    }

    public bool Enabled { get; set; } = false;
    public bool AecEnabled { get; set; } = true;
    public string RenderEndpointId { get; set; } = string.Empty;
    public bool CrosstalkSuppressionEnabled { get; set; }
    public MixerCrosstalkMode? CrosstalkMode
    {
        get => crosstalkMode;
        // Storing ReferenceDelay is redirected to StrongestMicrophone, so the getter never returns
        // ReferenceDelay.
        set => crosstalkMode = value == MixerCrosstalkMode.ReferenceDelay
            ? MixerCrosstalkMode.StrongestMicrophone : value;
    }

    /// <summary>
    /// An explicit CrosstalkMode wins; only when it is null does the boolean choose between
    /// SpectralReduction and Off.
    /// </summary>
    [XmlIgnore, JsonIgnore]
    public MixerCrosstalkMode EffectiveCrosstalkMode => CrosstalkMode ??
        (CrosstalkSuppressionEnabled
            ? MixerCrosstalkMode.SpectralReduction
            : MixerCrosstalkMode.Off);

    /// <summary>
    /// Named in the ShouldSerialize pattern so serializers that honour it always skip the derived
    /// mode.
    /// </summary>
    public bool ShouldSerializeEffectiveCrosstalkMode() => false;

    public MixerDisplayMode DisplayMode { get; set; }
    public bool ShowOtherParticipants { get; set; } = true;
    public List<MixerInput> Inputs { get; set; } = [];
    public List<MixerInput> ParticipantInputs { get; set; } = [];

    /// <summary>
    /// Audio inputs come first, then participants; null lists count as empty and null entries are
    /// dropped.
    /// </summary>
    public MixerInput[] GetDisplayInputs() =>
        (Inputs ?? []).Concat(ParticipantInputs ?? []).Where(input => input is not null).ToArray();

    /// <summary>
    /// Each input entry is copied through its own Clone, and null entries stay null.
    /// </summary>
    public MixerConfiguration Clone() => new()
    {
        Enabled = Enabled,
        AecEnabled = AecEnabled,
        RenderEndpointId = RenderEndpointId,
        CrosstalkSuppressionEnabled = CrosstalkSuppressionEnabled,
        CrosstalkMode = CrosstalkMode,
        DisplayMode = DisplayMode,
        ShowOtherParticipants = ShowOtherParticipants,
        Inputs = (Inputs ?? []).Select(x => x?.Clone()).ToList() ?? [],
        ParticipantInputs = (ParticipantInputs ?? []).Select(x => x?.Clone()).ToList() ?? []
    };

    public void Validate() => Validate(requireReady: true);
    public void ValidateForEditing() => Validate(requireReady: false);

    private void Validate(bool requireReady)
    {
        if (CrosstalkMode is not null && !Enum.IsDefined(CrosstalkMode.Value))
            throw new ArgumentException("Unsupported mixer crosstalk mode.");
        if (!Enum.IsDefined(DisplayMode))
            throw new ArgumentException("Unsupported mixer display mode.");
        // && binds tighter than ||, so zero inputs fail only when requireReady, while more than
        // five inputs in total always fail.
        if (Inputs is null || requireReady && Inputs.Count < 1 ||
            Inputs.Count + (ParticipantInputs?.Count ?? 0) > MaximumInputs)
            throw new ArgumentException($"Select between one and {MaximumInputs} inputs.");
        var selected = new HashSet<(MixerInputKind Kind, string EndpointId, int ChannelIndex)>();
        var speakerNames = new HashSet<string>(StringComparer.Ordinal);
        var slots = new HashSet<int>();
        var participantUserCodes = new HashSet<string>(StringComparer.Ordinal);
        // Participants may appear only in ParticipantInputs, and that list may hold nothing else;
        // a null entry there also fails, because its Kind reads as null.
        bool participantsAreConfigured = Inputs.Any(input => input?.Kind == MixerInputKind.Participant);
        bool orderedParticipantsAreValid = ParticipantInputs?.All(input =>
            input?.Kind == MixerInputKind.Participant) != false;
        if (participantsAreConfigured || !orderedParticipantsAreValid)
            throw new ArgumentException("Keep participant display sources separate from audio inputs.");
        foreach (var input in Inputs.Concat(ParticipantInputs ?? []))
        {
            bool participant = input?.Kind == MixerInputKind.Participant;
            // A participant needs an explicit UiSlot and a non-blank user code not seen earlier,
            // compared ordinally.
            if (participant && (input!.UiSlot is null || string.IsNullOrWhiteSpace(input.ParticipantUserCode) ||
                !participantUserCodes.Add(input.ParticipantUserCode!)))
                throw new ArgumentException("Select a distinct meeting participant and input position.");
            // An audio input without a UiSlot takes its index in Inputs as its slot, so Inputs [A
            // without slot, B with slot 0] throws on B. Only explicit slots are range-checked.
            if (input is not null && (!slots.Add(input.UiSlot ?? Inputs.IndexOf(input)) ||
                input.UiSlot is < 0 or >= MaximumInputs))
                throw new ArgumentException($"Input strip positions must be distinct and between 1 and {MaximumInputs}.");
            // Null entries are rejected here. Render loopback may use channel -1 to take all
            // channels, while other kinds need 0 or more. A blank endpoint is tolerated only while
            // editing.
            if (input is null || input.Backend != MixerCaptureBackend.Wasapi ||
                !Enum.IsDefined(input.Kind) ||
                requireReady && !participant &&
                    string.IsNullOrWhiteSpace(input.EndpointId) || input.ChannelIndex < (input.Kind == MixerInputKind.RenderLoopback ? -1 : 0))
                throw new ArgumentException("Select a WASAPI endpoint and a valid channel.");
            // Blank endpoints skip this duplicate check, so several unfinished inputs can coexist
            // during editing.
            if (!participant && !string.IsNullOrWhiteSpace(input.EndpointId) &&
                !selected.Add((input.Kind, input.EndpointId, input.ChannelIndex)))
                throw new ArgumentException("The same endpoint channel cannot be selected twice.");
            if (!double.IsFinite(input.GainDecibels) || input.GainDecibels is < -30 or > 12)
                throw new ArgumentException("Recognition gain must be between -30 and +12 dB.");
            if (!double.IsFinite(input.CrosstalkSensitivityDecibels) ||
                input.CrosstalkSensitivityDecibels is < MinimumSensitivity or > MaximumSensitivity)
                throw new ArgumentException("Crosstalk sensitivity correction must be between -20 and +20 dB.");
            // A translation language of -1 is accepted without the enum check.
            if (input.RecognitionLanguage is not null &&
                !Enum.IsDefined(typeof(LangEnumes), input.RecognitionLanguage.Value) ||
                input.TranslationLanguage is not null and not -1 &&
                !Enum.IsDefined(typeof(LangEnumes), input.TranslationLanguage.Value))
                throw new ArgumentException("Select a supported recognition/translation language.");
            if (input.TextSize is not null &&
                (!double.IsFinite(input.TextSize.Value) || input.TextSize is < 8 or > 96))
                throw new ArgumentException("Text size must be between 8 and 96.");
            if (!string.IsNullOrEmpty(input.TextColor) &&
                !Regex.IsMatch(input.TextColor, "^#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$"))
                throw new ArgumentException("Text color must use #RRGGBB or #AARRGGBB.");
            if (input.SpeakerIconPngBase64?.Length > 100000)
                throw new ArgumentException("Speaker icon is too large.");
            if (input.TextFont?.Length > 256)
                throw new ArgumentException("Font name is too long.");
            // Names are trimmed before checking. Empty names may repeat; any other name must be
            // unique under ordinal comparison.
            var speakerName = input.SpeakerName?.Trim() ?? string.Empty;
            if (speakerName.Length > 80 || speakerName.Contains("/") ||
                (speakerName.Length > 0 && !speakerNames.Add(speakerName)))
                throw new ArgumentException("Use distinct optional speaker names of up to 80 characters without '/'.");
            if (input.ReferenceDelayMilliseconds is < 0 or > 200)
                throw new ArgumentException("Reference delay must be between 0 and 200 ms.");
        }

        // Catches channel -1 alongside a specific channel on the same kind and endpoint, such as
        // loopback X at -1 plus channel 0. Two -1 entries were already rejected as duplicates
        // above.
        if (Inputs.Where(input => !string.IsNullOrWhiteSpace(input.EndpointId))
            .GroupBy(x => (x.Kind, x.EndpointId))
            .Any(g => g.Count() > 1 && g.Any(x => x.ChannelIndex == -1)))
            throw new ArgumentException("A full-channel mix overlaps another selected channel.");
        // Only a runnable setup needs this: any microphone using AEC requires a speaker output
        // chosen as the reference.
        if (requireReady && Inputs.Any(UsesAec) && string.IsNullOrWhiteSpace(RenderEndpointId))
            throw new ArgumentException("Select the speaker output used as the AEC reference.");
    }

    /// <summary>
    /// AEC needs both the global switch and the per-input switch, and it applies only to
    /// microphones.
    /// </summary>
    public bool UsesAec(MixerInput input) =>
        AecEnabled && input.AecEnabled && input.Kind == MixerInputKind.Microphone;
}
