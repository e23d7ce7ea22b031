/*
 * Downloads a per-group JSON file from S3, checks every supplied value, and returns a delegate
 * that later writes those values into a SettingsRoot. Load gates on ReceptionModeGroupPolicy,
 * fetches the bytes and hands the text to CreateApplyAction. CreateApplyAction deserializes the
 * text, runs Validate and ValidateNewOptions, and captures the result in a closure. When that
 * closure runs, ApplyNewOptions must run before the rest of Apply because it creates the
 * StreammingPanelProperties object that Apply reads. Every key is optional, and an omitted key
 * leaves the matching local setting untouched.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.Infrastructure.Validation;

namespace ZalreLia.Infrastructure.Storage;

internal static class ReceptionConfigStore
{
    /// <summary>
    /// Returns null both for groups that are not forced and for any failure: download, decoding,
    /// JSON parsing or validation. A caller cannot tell these cases apart, and it gets either a
    /// fully validated delegate or nothing.
    /// </summary>
    internal static Action<SettingsRoot>? Load(
        string groupCode,
        SchemaVersionEnum version,
        Func<string, byte[]>? download = null)
    {
        // The group check runs before any network access, so groups that are not forced never
        // reach storage.
        if (!ReceptionModeGroupPolicy.IsForced(groupCode)) return null;

        try
        {
            // The group code is upper-cased invariantly, so "abc" and "ABC" both read
            // "ABC/YYDesktopCaptionReceptionConfig.json".
            string objectName = groupCode.ToUpperInvariant() + "/YYDesktopCaptionReceptionConfig.json";
            byte[] data;

            // When a delegate is passed, it alone supplies the bytes for the object name, and no
            // S3Manager is created.
            if (download != null)
            {
                data = download(objectName);
            }
            else
            {
                // The using declaration disposes the S3Manager when the else block ends, after the
                // bytes have been read.
                using var s3 = new S3Manager(version);
                data = s3.S3DownloadBytes("yydesktop-caption.settings", objectName);
            }

            // A leading byte-order mark survives UTF-8 decoding as U+FEFF, so it is trimmed before
            // the JSON parser sees the text.
            string json = System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
            return CreateApplyAction(groupCode, json);
        }
        catch
        {
            return null;
        }
    }

    internal static Action<SettingsRoot>? CreateApplyAction(string groupCode, string json)
    {
        // The group gate is repeated here so that callers who bypass Load get the same null result
        // for groups that are not forced.
        if (!ReceptionModeGroupPolicy.IsForced(groupCode)) return null;

        // With AllowIntegerValues off, enum fields must be given as names; a number such as
        // "design": 2 makes deserialization throw. Input of the literal null yields a null config,
        // which Validate rejects.
        ReceptionConfig config = JsonConvert.DeserializeObject<ReceptionConfig>(
            json, new StringEnumConverter { AllowIntegerValues = false })!;
        Validate(config);
        // The closure captures the already validated config, so it can be invoked later against
        // any SettingsRoot without checking again.
        return settings => Apply(config, settings);
    }

    /// <summary>
    /// Every property is nullable so that an absent key can be told apart from a false, zero or
    /// empty value, and the Apply methods skip nulls.
    /// </summary>
    private sealed class ReceptionConfig
    {
        [JsonProperty("schemaVersion")]
        public int? SchemaVersion { get; set; }

        [JsonProperty("subtitleBoard")]
        public SubtitleBoardConfig? SubtitleBoard { get; set; }

        [JsonProperty("keywordMedia")]
        public KeywordMediaConfig? KeywordMedia { get; set; }
    }

    private sealed class SubtitleBoardConfig
    {
        [JsonProperty("design")]
        public ReceptionDesign? Design { get; set; }

        [JsonProperty("displayMode")]
        public ReceptionDisplayMode? DisplayMode { get; set; }

        [JsonProperty("background")]
        public BackgroundConfig? Background { get; set; }

        [JsonProperty("speakerName")]
        public SpeakerNameConfig? SpeakerName { get; set; }

        [JsonProperty("meetingName")]
        public VisibilityConfig? MeetingName { get; set; }

        [JsonProperty("separatorLine")]
        public VisibilityConfig? SeparatorLine { get; set; }

        [JsonProperty("colorCoding")]
        public ColorCodingConfig? ColorCoding { get; set; }

        [JsonProperty("keyboardInput")]
        public VisibilityConfig? KeyboardInput { get; set; }

        [JsonProperty("editingBoard")]
        public EditingBoardConfig? EditingBoard { get; set; }

        [JsonProperty("editedTextColor")]
        public EnabledConfig? EditedTextColor { get; set; }

        [JsonProperty("speechSynthesis")]
        public SpeechSynthesisConfig? SpeechSynthesis { get; set; }

        [JsonProperty("messageMargin")]
        public int? MessageMargin { get; set; }

        [JsonProperty("multiWindow")]
        public EnabledConfig? MultiWindow { get; set; }

        [JsonProperty("originalText")]
        public TextConfig? OriginalText { get; set; }

        [JsonProperty("translatedText")]
        public TextConfig? TranslatedText { get; set; }
    }

    private sealed class BackgroundConfig
    {
        [JsonProperty("color")]
        public string? Color { get; set; }

        [JsonProperty("opacity")]
        public double? Opacity { get; set; }

        /// <summary>
        /// These properties have no JsonProperty attribute, so Newtonsoft binds them by property
        /// name, matching case-insensitively, so "kind" fills Kind.
        /// </summary>
        public RemoteBackgroundKind? Kind { get; set; }
        public string? MediaPath { get; set; }
        public BoardMediaLayout? MediaLayout { get; set; }
        public List<string>? MediaHistory { get; set; }
        public SleepConfig? Sleep { get; set; }
    }

    private sealed class SpeakerNameConfig
    {
        [JsonProperty("visible")]
        public bool? Visible { get; set; }
    }

    private sealed class VisibilityConfig
    {
        [JsonProperty("visible")]
        public bool? Visible { get; set; }
    }

    private sealed class EnabledConfig
    {
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }
    }

    private sealed class ColorCodingConfig
    {
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }

        [JsonProperty("darkPalette")]
        public bool? DarkPalette { get; set; }
    }

    private sealed class EditingBoardConfig
    {
        [JsonProperty("hidden")]
        public bool? Hidden { get; set; }
    }

    private sealed class SpeechSynthesisConfig
    {
        [JsonProperty("voice")]
        public string? Voice { get; set; }

        [JsonProperty("speed")]
        public string? Speed { get; set; }
    }

    private sealed class OutlineConfig
    {
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }

        [JsonProperty("color")]
        public string? Color { get; set; }
    }

    private sealed class TextConfig
    {
        [JsonProperty("fontSize")]
        public int? FontSize { get; set; }

        [JsonProperty("color")]
        public string? Color { get; set; }

        [JsonProperty("fontFamily")]
        public string? FontFamily { get; set; }

        [JsonProperty("opaque")]
        public bool? Opaque { get; set; }

        [JsonProperty("ruby")]
        public bool? Ruby { get; set; }

        [JsonProperty("outline")]
        public OutlineConfig? Outline { get; set; }
    }

    /// <summary>
    /// The file can only say Color or Media; ApplyNewOptions turns Media into Video or Image from
    /// the file extension of the media path.
    /// </summary>
    private enum RemoteBackgroundKind { Color, Media }

    private sealed class SleepConfig
    {
        public BoardSleepDisplay? Display { get; set; }
        public int? AfterSeconds { get; set; }
        public string? MediaPath { get; set; }
        public BoardMediaLayout? MediaLayout { get; set; }
        public ClockConfig? Clock { get; set; }
    }

    private sealed class ClockConfig
    {
        public string? FontFamily { get; set; }
        public BoardClockTimeFormat? TimeFormat { get; set; }
        public BoardClockDateFormat? DateFormat { get; set; }
        public BoardClockProtection? Protection { get; set; }
    }

    private sealed class KeywordMediaConfig
    {
        public bool? DisplayOnLeft { get; set; }
        public List<KeywordEntryConfig>? Entries { get; set; }
    }

    private sealed class KeywordEntryConfig
    {
        public string? Id { get; set; }
        public string? Keyword { get; set; }
        public string? MediaPath { get; set; }
    }

    /// <summary>
    /// Accepts a missing schemaVersion or exactly 1; any other number, such as 2, throws before any
    /// other value is looked at.
    /// </summary>
    private static void Validate(ReceptionConfig? config)
    {
        if (config is null or { SchemaVersion: not null and not 1 })
            throw new InvalidOperationException("The reception configuration schema is invalid.");

        // The display, sleep, history and keyword checks run even when subtitleBoard is absent,
        // because keywordMedia sits at the top level.
        ValidateNewOptions(config);

        SubtitleBoardConfig? board = config.SubtitleBoard;
        if (board == null) return;

        // A single bad value rejects the whole file, so nothing is applied partially. The ranges
        // are: opacity 0 to 100, font sizes 1 to 256, message margin 0 to 256, and speech speed
        // one of five fixed words.
        if (!IsOptionalOpacityValid(board.Background?.Opacity) ||
            !IsOptionalFontSizeValid(board.OriginalText?.FontSize) ||
            !IsOptionalFontSizeValid(board.TranslatedText?.FontSize) ||
            !IsOptionalColorValid(board.Background?.Color) ||
            !IsOptionalColorValid(board.OriginalText?.Color) ||
            !IsOptionalColorValid(board.TranslatedText?.Color) ||
            !IsOptionalColorValid(board.OriginalText?.Outline?.Color) ||
            !IsOptionalColorValid(board.TranslatedText?.Outline?.Color) ||
            !IsOptionalNameValid(board.OriginalText?.FontFamily) ||
            !IsOptionalNameValid(board.TranslatedText?.FontFamily) ||
            !IsOptionalNameValid(board.SpeechSynthesis?.Voice) ||
            board.MessageMargin is < 0 or > 256 ||
            board.SpeechSynthesis?.Speed != null && !IsSpeechSpeedValid(board.SpeechSynthesis.Speed))
        {
            throw new InvalidOperationException("The reception configuration contains an invalid value.");
        }
    }

    /// <summary>
    /// NaN is rejected explicitly; infinities fall outside the 0 to 100 range and fail as well.
    /// </summary>
    private static bool IsOptionalOpacityValid(double? opacity) =>
        opacity == null || (!double.IsNaN(opacity.Value) && opacity.Value is >= 0 and <= 100);

    private static bool IsOptionalFontSizeValid(int? size) => size == null || size.Value is >= 1 and <= 256;

    /// <summary>
    /// Accepts '#' followed by exactly 6 or 8 hex digits in either case, so "#1a2B3c" passes while
    /// "#abc" and "1a2b3c" fail.
    /// </summary>
    private static bool IsColorValid(string? color) =>
        !string.IsNullOrWhiteSpace(color) && RegexPolicy.IsMatch(color!, "^#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$");

    private static bool IsOptionalColorValid(string? color) => color == null || IsColorValid(color);
    /// <summary>
    /// Only blank strings are rejected; the text is not checked against installed fonts or voices.
    /// </summary>
    private static bool IsOptionalNameValid(string? name) => name == null || !string.IsNullOrWhiteSpace(name);
    private static bool IsSpeechSpeedValid(string speed) =>
        speed is "x-slow" or "slow" or "medium" or "fast" or "x-fast";

    private static void Apply(ReceptionConfig config, SettingsRoot settings)
    {
        ApplyNewOptions(config, settings);
        SubtitleBoardConfig? board = config.SubtitleBoard;
        if (board == null) return;

        // This read relies on ApplyNewOptions having already created StreammingPanelProperties
        // whenever subtitleBoard is present.
        StreammingPanelProperties target = settings.StreammingPanelProperties;

        // Each assignment runs only when its source is present, so an empty subtitleBoard object
        // changes nothing here.
        if (board.Background?.Color != null) target.BackgroundColor = board.Background.Color;
        if (board.Background?.Opacity is double opacity) target.Opacity = opacity;
        if (board.SpeakerName?.Visible is bool speakerName) target.AllowUserName = speakerName;
        if (board.OriginalText?.FontSize is int originalSize) target.FontSize = originalSize;
        if (board.TranslatedText?.FontSize is int translatedSize) target.TranslateFontSize = translatedSize;
        // The translated text colour is set here, while the original text colour is set inside
        // ApplyTextOptions.
        if (board.TranslatedText?.Color != null) target.TranslateTextColor = board.TranslatedText.Color;
        if (board.MeetingName?.Visible is bool meetingName) target.AllowHeader = meetingName;
        if (board.SeparatorLine?.Visible is bool separatorLine) target.AllowSpliteLine = separatorLine;
        if (board.ColorCoding?.Enabled is bool colorCoding) target.AllowMultiColor = colorCoding;
        if (board.ColorCoding?.DarkPalette is bool darkPalette) target.AllowBgDarkColor = darkPalette;
        if (board.KeyboardInput?.Visible is bool keyboard) target.AllowWhiteBoard = keyboard;
        // One flag sets both IsHideEditingWindowMode and IsDiableEditBoard to the same value.
        if (board.EditingBoard?.Hidden is bool editingHidden)
        {
            target.IsHideEditingWindowMode = editingHidden;
            target.IsDiableEditBoard = editingHidden;
        }
        // The flag is inverted: "enabled": true stores IsDisableEditColor = false.
        if (board.EditedTextColor?.Enabled is bool editedColor) target.IsDisableEditColor = !editedColor;
        if (board.MessageMargin is int messageMargin) target.RemarkMargin = messageMargin;
        if (board.MultiWindow?.Enabled is bool multiWindow) target.IsMultiWindowMode = multiWindow;
        if (board.SpeechSynthesis?.Voice != null) target.Voice = board.SpeechSynthesis.Voice;
        if (board.SpeechSynthesis?.Speed != null) target.VoiceSpeed = board.SpeechSynthesis.Speed;

        if (board.OriginalText != null) ApplyTextOptions(board.OriginalText, translated: false, target);
        if (board.TranslatedText != null) ApplyTextOptions(board.TranslatedText, translated: true, target);
    }

    private static void ApplyTextOptions(TextConfig source, bool translated, StreammingPanelProperties target)
    {
        if (translated)
        {
            if (source.FontFamily != null) target.TranslateFont = source.FontFamily;
            if (source.Opaque is bool translateOpaque) target.AllowTranslateOpacity = translateOpaque;
            // A non-null TranslateRubyPreference already on the target wins over the remote flag.
            // With preference false and ruby true, AllowTranslateRuby becomes false; with no
            // preference, it becomes true.
            if (source.Ruby is bool translateRuby)
                target.AllowTranslateRuby = target.TranslateRubyPreference ?? source.Ruby.Value;
            if (source.Outline?.Enabled is bool translateOutline) target.AllowTranslateStroke = translateOutline;
            if (source.Outline?.Color != null) target.TranslateStrokeColor = source.Outline.Color;
            return;
        }

        if (source.FontFamily != null) target.Font = source.FontFamily;
        if (source.Color != null) target.TextColor = source.Color;
        if (source.Opaque is bool originalOpaque) target.AllowOpacity = originalOpaque;
        // Uses the same precedence as the translated branch: a non-null RubyPreference overrides
        // the file's ruby value.
        if (source.Ruby is bool originalRuby)
            target.AllowRuby = target.RubyPreference ?? source.Ruby.Value;
        if (source.Outline?.Enabled is bool originalOutline) target.AllowStroke = originalOutline;
        if (source.Outline?.Color != null) target.StrokeColor = source.Outline.Color;
    }

    /// <summary>
    /// Enum.IsDefined rejects any value that is not a single declared member of T; null counts as
    /// valid.
    /// </summary>
    private static bool IsOptionalEnumValid<T>(T? value) where T : struct, Enum =>
        value == null || Enum.IsDefined(value.Value);

    /// <summary>
    /// The comparison ignores case, so "C:\\v\\a.MOV" is a video, and a null path gives an empty
    /// extension and is not a video.
    /// </summary>
    private static bool IsVideoPath(string? path) =>
        Path.GetExtension(path ?? string.Empty).ToLowerInvariant() is
            ".mp4" or ".wmv" or ".avi" or ".mov" or ".m4v";

    /// <summary>
    /// The path must be fully qualified, contain no invalid path characters, pass Path.GetFullPath,
    /// and end in a video or image extension. "clip.mp4" fails because it is relative, while
    /// "D:\\m\\bg.PNG" passes. A null or empty path returns allowEmpty.
    /// </summary>
    private static bool IsMediaPathValid(string? path, bool allowEmpty = true)
    {
        if (string.IsNullOrEmpty(path)) return allowEmpty;
        if (!Path.IsPathFullyQualified(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
        try
        {
            // Path.GetFullPath is called only for the exceptions it throws, which the catch blocks
            // below turn into false; its result is discarded.
            _ = Path.GetFullPath(path);
            return IsVideoPath(path) || Path.GetExtension(path).ToLowerInvariant() is
                ".png" or ".jpg" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".tiff";
        }
        catch (ArgumentException) { return false; }
        catch (NotSupportedException) { return false; }
        catch (PathTooLongException) { return false; }
    }

    private static void ValidateNewOptions(ReceptionConfig config)
    {
        SubtitleBoardConfig? board = config.SubtitleBoard;
        BackgroundConfig? background = board?.Background;
        SleepConfig? sleep = background?.Sleep;
        ClockConfig? clock = sleep?.Clock;

        // For AfterSeconds, "and" binds tighter than "or", so the test reads null, or from 5
        // through 86400: 3 fails, 600 passes. Empty background and sleep media paths are allowed
        // here, unlike history and keyword paths.
        bool valid =
            IsOptionalEnumValid(board?.Design) &&
            IsOptionalEnumValid(board?.DisplayMode) &&
            IsOptionalEnumValid(background?.Kind) &&
            IsOptionalEnumValid(background?.MediaLayout) &&
            IsOptionalEnumValid(sleep?.Display) &&
            IsOptionalEnumValid(sleep?.MediaLayout) &&
            IsOptionalEnumValid(clock?.TimeFormat) &&
            IsOptionalEnumValid(clock?.DateFormat) &&
            IsOptionalEnumValid(clock?.Protection) &&
            IsOptionalNameValid(clock?.FontFamily) &&
            IsMediaPathValid(background?.MediaPath) &&
            IsMediaPathValid(sleep?.MediaPath) &&
            sleep?.AfterSeconds is null or >= 5 and <= 86400;
        if (!valid)
            throw new InvalidOperationException("The reception display configuration contains an invalid value.");

        // The history may hold at most 50 entries, and each entry must be a non-empty valid media
        // path. An empty list passes.
        if (background?.MediaHistory is { } history && (history.Count > 50 ||
                history.Any(path => !IsMediaPathValid(path, allowEmpty: false))))
            throw new InvalidOperationException("The reception media history is invalid.");

        // Each entry needs a non-blank keyword and a valid, non-empty media path. An Id may be
        // omitted; if given, it must be non-blank and unique ignoring case, so "A1" followed by
        // "a1" throws. Duplicate keywords are not checked.
        if (config.KeywordMedia?.Entries is not { } entries) return;
        var keywordIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeywordEntryConfig e in entries)
        {
            if (e == null || string.IsNullOrWhiteSpace(e.Keyword) ||
                !IsMediaPathValid(e.MediaPath, allowEmpty: false) ||
                e.Id != null && (string.IsNullOrWhiteSpace(e.Id) || !keywordIds.Add(e.Id)))
                throw new InvalidOperationException("The reception keyword media configuration is invalid.");
        }
    }

    private static void ApplyNewOptions(ReceptionConfig config, SettingsRoot settings)
    {
        // The null check on settings runs first, before any container is created or changed.
        ArgumentNullException.ThrowIfNull(settings);
        SubtitleBoardConfig? board = config.SubtitleBoard;
        if (board != null)
        {
            // A missing panel object is created here. This is the object Apply reads next.
            settings.StreammingPanelProperties ??= new StreammingPanelProperties();
            if (board.Design.HasValue || board.DisplayMode.HasValue)
            {
                // TransparentConversation is created only when Design or DisplayMode is supplied,
                // so other boards leave it null.
                settings.TransparentConversation ??= new TransparentConversationSetting();
                if (board.Design.HasValue) settings.TransparentConversation.Design = board.Design.Value;
                if (board.DisplayMode.HasValue)
                {
                    settings.TransparentConversation.DisplayMode = board.DisplayMode.Value;
                    // IsTranslationMirrorEnabled is refreshed from ShouldMirrorTranslation, and
                    // that value is read after the new DisplayMode has been stored.
                    settings.TransparentConversation.IsTranslationMirrorEnabled =
                        settings.TransparentConversation.ShouldMirrorTranslation;
                }
            }

            if (board.Background != null)
            {
                BackgroundConfig remote = board.Background;
                StreammingPanelProperties target = settings.StreammingPanelProperties;
                BoardBackgroundSettings background = target.Background ??= new BoardBackgroundSettings();
                // The path is stored before the kind is chosen, so the extension check below looks
                // at the new path.
                if (remote.MediaPath != null) background.MediaPath = remote.MediaPath;
                // An explicit Color kind always wins. Media, or a new path while the local kind is
                // not Color, picks Video or Image from the stored path's extension. For example,
                // kind omitted, path "E:\\x.mov" and local kind Image gives Video. With local kind
                // Color and no kind given, only the path changes.
                if (remote.Kind == RemoteBackgroundKind.Color) background.Kind = BoardBackgroundKind.Color;
                else if (remote.Kind == RemoteBackgroundKind.Media || remote.MediaPath != null &&
                         background.Kind != BoardBackgroundKind.Color)
                {
                    background.Kind = IsVideoPath(background.MediaPath) ? BoardBackgroundKind.Video :
                        BoardBackgroundKind.Image;
                }
                if (remote.MediaLayout.HasValue) background.MediaLayout = remote.MediaLayout.Value;
                // The remote history replaces the local list through a fresh copy, so later
                // changes to the settings do not touch the deserialized config.
                if (remote.MediaHistory != null) background.MediaHistory = [.. remote.MediaHistory];
                // RememberMedia is called after MediaHistory has been assigned, so that assignment
                // cannot overwrite anything the call records.
                if (remote.MediaPath != null) background.RememberMedia(remote.MediaPath);
                // Inside sleep, each field is applied independently, and a sleep media path is
                // passed to RememberMedia in the same way as the background path.
                if (remote.Sleep is { } remoteSleep)
                {
                    if (remoteSleep.Display.HasValue) background.SleepDisplay = remoteSleep.Display.Value;
                    if (remoteSleep.AfterSeconds.HasValue) background.SleepAfterSeconds = remoteSleep.AfterSeconds.Value;
                    if (remoteSleep.MediaPath != null)
                    {
                        background.SleepMediaPath = remoteSleep.MediaPath;
                        background.RememberMedia(remoteSleep.MediaPath);
                    }
                    if (remoteSleep.MediaLayout.HasValue) background.SleepMediaLayout = remoteSleep.MediaLayout.Value;
                    if (remoteSleep.Clock?.TimeFormat is { } time) background.ClockTimeFormat = time;
                    if (remoteSleep.Clock?.DateFormat is { } date) background.ClockDateFormat = date;
                    if (remoteSleep.Clock?.Protection is { } protection) background.ClockProtection = protection;
                    if (remoteSleep.Clock?.FontFamily != null) background.ClockFontFamily = remoteSleep.Clock.FontFamily;
                }
            }
        }

        if (config.KeywordMedia is { } keyword)
        {
            // A KeywordMediaSettings object is created only when keywordMedia is present in the
            // file.
            KeywordMediaSettings target = settings.KeywordMedia ??= new KeywordMediaSettings();
            if (keyword.DisplayOnLeft.HasValue) target.DisplayOnLeft = keyword.DisplayOnLeft.Value;
            if (keyword.Entries != null)
            {
                // A supplied entry list replaces the whole local list. An entry without an Id gets
                // a fresh 32-digit GUID each time the delegate runs, and the keyword is trimmed.
                // The null-forgiving operators rely on ValidateNewOptions having rejected null or
                // blank keywords and media paths.
                target.Entries = keyword.Entries.Select(entry => new KeywordMediaEntry
                {
                    Id = entry.Id ?? Guid.NewGuid().ToString("N"),
                    Keyword = entry.Keyword!.Trim(),
                    MediaPath = entry.MediaPath!
                }).ToList();
            }
        }
    }

}
