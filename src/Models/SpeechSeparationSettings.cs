/*
 * Chooses the speech-pause length in milliseconds from a common value or per-language overrides,
 * always clamped to 100-800 ms.
 */
namespace ZalreLia.Models
{
    /// <summary>100-800 ms speech-quiet settings.</summary>
    public sealed class SpeechSeparationSettings
    {
        public const int MinimumMs = 100;
        public const int NormalMs = 300;
        public const int MaximumMs = 800;

        public bool UseLanguagePresets { get; set; }
        public int CommonMilliseconds { get; set; } = NormalMs;
        public Dictionary<int, int> LanguageMilliseconds { get; set; } = new();

        public static int Clamp(int value) => Math.Clamp(value, MinimumMs, MaximumMs);

        public static int LegacyMilliseconds(int separation) => separation switch
        {
            2 => MaximumMs,
            1 => NormalMs,
            _ => MinimumMs,
        };

        public static SpeechSeparationSettings From(RecordingSetting setting)
        {
            var clone = setting.SpeechSeparation?.Clone() ?? new SpeechSeparationSettings
            {
                CommonMilliseconds = LegacyMilliseconds(setting.Separation),
            };
            return clone;
        }

        /// <summary>
        /// Per-language values apply only when auto-detect is off and the language has an entry;
        /// UseLanguagePresets is not consulted. Example: with entries {2: 1000}, Resolve(2, false)
        /// gives 800 and Resolve(2, true) gives the clamped common value.
        /// </summary>
        public int Resolve(int language, bool autoDetect)
            => !autoDetect
                && LanguageMilliseconds != null
                && LanguageMilliseconds.TryGetValue(language, out var value)
                ? Clamp(value)
                : Clamp(CommonMilliseconds);

        /// <summary>
        /// Recomputes UseLanguagePresets from the entry count and copies the dictionary, so edits
        /// to the clone don't reach the source.
        /// </summary>
        public SpeechSeparationSettings Clone() => new()
        {
            UseLanguagePresets = LanguageMilliseconds?.Count > 0,
            CommonMilliseconds = Clamp(CommonMilliseconds),
            LanguageMilliseconds = LanguageMilliseconds == null ? new() : new(LanguageMilliseconds),
        };
    }
}
