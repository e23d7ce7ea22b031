/*
 * Represents one caption row for WPF lists and panels, holding recognized text, translation,
 * speaker, avatar, script and mixer options, and deriving the strings, visibilities and ruby flags
 * that views bind to. Most derived values come from extension helpers called on the message itself
 * (GetFirstValue, GetTranslationContent and similar) combined with AppContext.Settings, so they
 * change when those settings or the Display* overrides change. Plain auto-properties raise no
 * notification of their own. NotifyAllPropertiesChanged raises a single empty-name event on the UI
 * dispatcher, which WPF treats as every property changing. Only SetSpeakerNameHidden and
 * TranslationSpeechHighlight notify for themselves.
 */
using ZalreLia.Speech.AlternativeText;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows.Controls;
using System.Windows.Media;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using System.Xml.Serialization;


namespace ZalreLia.Models
{
    // リスト表示アイテムなどのデータ項目
    public class DisplayMessage : INotifyPropertyChanged
    {
        /// <summary>
        /// Internal members like these are skipped by Newtonsoft.Json and System.Text.Json under
        /// default settings, which serialize public members only, so they are lost in a JSON round
        /// trip.
        /// </summary>
        internal RemarkOrder? WebSocketRemarkOrder { get; set; }
        internal DateTime? FinalReceivedAtUtc { get; set; }
        internal string? FinalReceivedSource { get; set; }
        internal bool HasServerMessageTime { get; set; }

        /// <summary>
        /// Makes a shallow copy with no subscribers. MemberwiseClone also copies the event's
        /// delegate field, so without the reset, notifications raised on the copy would reach
        /// handlers bound to the original.
        /// </summary>
        internal DisplayMessage CreateDisplayCopy()
        {
            var clone = (DisplayMessage)MemberwiseClone();
            clone.PropertyChanged = null;
            // Reset the cached emoji so the copy re-extracts from its own cloned
            // Content; the backing field would otherwise keep the full content's
            // first emoji even after the copy's Content is truncated.
            clone._firstEmoji = null;
            return clone;
        }
        public bool EditRemark { get; set; }
        internal bool IsOperatorSummary { get; set; }
        internal string? RecognitionRemarkUid { get; set; }
        internal int? ReviewedUtteranceNumber { get; set; }
        internal DateTime? ReviewedDisplayOrderTime { get; set; }
        internal bool IsScriptMessage { get; set; }
        internal string? ScriptTextColorHex { get; set; }
        internal string? ScriptSpeakerName { get; set; }
        internal bool PrefersScriptSpeakerNameInMixer { get; set; }
        /// <summary>
        /// Public but excluded from both JSON serializers and from XmlSerializer, and only settable
        /// inside the assembly.
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [XmlIgnore]
        public bool UsesScriptSpeakerNameInMixer { get; internal set; }
        internal string? ScriptSpeakerIcon { get; set; }
        internal ScriptSpeakerDisplayMode ScriptSpeakerMode { get; set; }
        /// <summary>
        /// Maps the normalized name "None" to "Account", so the icon binding always gets a real
        /// icon kind. Any other normalized name passes through unchanged.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string ScriptSpeakerIconKind =>
            ScriptSpeakerPresentation.NormalizeIcon(ScriptSpeakerIcon) == "None"
                ? "Account"
                : ScriptSpeakerPresentation.NormalizeIcon(ScriptSpeakerIcon);
        /// <summary>
        /// Compares the raw ScriptSpeakerIcon, not the normalized one, against "None". Returns
        /// Visibility member names as strings, and is "Visible" only for script messages whose mode
        /// is not Name (name only).
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string ScriptSpeakerIconVisibility =>
            IsScriptMessage && ScriptSpeakerIcon != "None" && ScriptSpeakerMode != ScriptSpeakerDisplayMode.Name
                ? "Visible" : "Collapsed";
        /// <summary>
        /// Non-script messages always show the name. Script messages hide it only in Icon mode,
        /// where the icon stands in for it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string ScriptSpeakerNameVisibility =>
            IsScriptMessage && ScriptSpeakerMode == ScriptSpeakerDisplayMode.Icon
                ? "Collapsed" : "Visible";
        internal bool ScriptTranslationEnabled { get; set; }
        internal string? ScriptTranslationText { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public bool HasScriptTranslation => IsScriptMessage && ScriptTranslationEnabled;
        public bool Editing { get; set; }
        public bool isGptEdit { get; set; }
         public Brush AutoCorrectColor { get; set; }
        public string isAutoCorrect { get; set; }
        public int Index { get; set; }
        public int RemarkID { get; set; }
        public string? RecognitionResultId { get; set; }
        internal bool IsAwaitingFinal { get; set; }
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [XmlIgnore]
        internal bool IsMixerParticipantDisplaySuppressed { get; set; }
        // Non-destructive UI hide flag for the Review EDIT "hide/show rows" tool.
        // Kept independent of Status so the hide tool can filter
        // without mutating Status, which has no show-back path.
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [XmlIgnore]
        public bool IsHiddenBySubtitleEditor { get; internal set; }
        public int RemarkType { get; set; }
        public string UserName { get; set; }
        public string UserCode { get; set; }
        public string Label { get; set; }
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [XmlIgnore]
        public bool HasMixerSpeakerName => !displaySpeakerNameHidden &&
            (!MixerInputSlot.HasValue || !string.IsNullOrWhiteSpace(Label) || ForceScriptAvatar ||
             ScriptSpeakerIconVisibility == "Visible");
        private bool displaySpeakerNameHidden;
        /// <summary>
        /// Returns early on an unchanged value, so repeated calls raise nothing. Only
        /// HasMixerSpeakerName is notified because it is the one member that reads the flag.
        /// </summary>
        internal void SetSpeakerNameHidden(bool hidden)
        {
            if (displaySpeakerNameHidden == hidden)
            {
                return;
            }

            displaySpeakerNameHidden = hidden;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasMixerSpeakerName)));
        }
        /// <summary>
        /// The board's re-display pass count this row was last brought up to date in; a pass skips
        /// rows already at its count.
        /// </summary>
        internal int SubtitleDisplayCount { get; set; }
        public string OriginalLabel { get; set; }
        public string isDiarization { get; set; }
        public string isEditDiarization { get; set; } //for Edit Speaker Combobox Binding
        public ImageSource Avatar { get; set; }
        internal string? ScriptAvatarId { get; set; }
        internal ImageSource? ScriptAvatarImage { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public ImageSource? DisplayAvatar => IsScriptMessage && ScriptAvatarImage != null ? ScriptAvatarImage : Avatar;
        [Newtonsoft.Json.JsonIgnore]
        public bool ForceScriptAvatar => IsScriptMessage && ScriptAvatarImage != null;
        [Newtonsoft.Json.JsonIgnore]
        public bool SuppressScriptAvatar => IsScriptMessage && ScriptAvatarId == "none";
        public string Content { get; set; }
        public string TranslateContent { get; set; }
        public string EditBaseValue { get; set; }
        public string EditBaseValueFirst { get; set; }
        public string EditBaseValueSecond { get; set; }
        public bool IsTranslationDisplayReady { get; set; }
        public bool IsTranslationSpeechHandled { get; set; }
        /// <summary>
        /// Shared, allocation-free event args whose empty property name tells WPF that all bindings
        /// on the item should refresh.
        /// </summary>
        private static readonly PropertyChangedEventArgs AllPropertiesChanged =
            new(string.Empty);
        public SpeechTextHighlight? TranslationSpeechHighlight
        {
            get => translationSpeechHighlight;
            // Uses object.Equals, so setting an equal highlight, or null over null, raises no
            // event.
            set
            {
                if (Equals(translationSpeechHighlight, value))
                {
                    return;
                }

                translationSpeechHighlight = value;
                PropertyChanged?.Invoke(
                    this, TranslationSpeechHighlightChanged);
            }
        }
        private SpeechTextHighlight? translationSpeechHighlight;
        private static readonly PropertyChangedEventArgs
            TranslationSpeechHighlightChanged =
                new(nameof(TranslationSpeechHighlight));
        public bool? DisplayIsTranslationEnable { get; set; }
        public bool? DisplayIsOnlyTranslate { get; set; }
        public bool DisplayIsSourceHidden { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public bool DisplaySourceUsesTranslationFontSize { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public bool DisplayTranslationUsesRecognitionFontSize { get; set; }
        public bool? DisplayIsAutoLangDetect { get; set; }
        public bool? DisplayIsLanguageFlagVisible { get; set; }
        public int? DisplayTranslationLang { get; set; }

        public string RawContent { get; set; }


        public bool HasDictionaryHit { get; set; }
        public bool IsTransparentConversationReverseSides { get; set; }
        public bool IsTransparentConversationSideResolved { get; set; }

        //言語ごとのスタイルを変更する
        public string RawLanguage { get; set; }
        public LangEnumes RawTranslateLanguage { get; set; }

        /// <summary>
        /// The source language is a socket-language string and the translation language is an enum,
        /// so each uses its own right-to-left helper.
        /// </summary>
        public bool IsSourceRightToLeft => RawLanguage.IsRightToLeftSocketLanguage();
        public bool IsTranslationRightToLeft => RawTranslateLanguage.IsRightToLeft();

        // Furigana targets only the source line and only for Japanese sources —
        // its reading conversion is Japanese-specific and wrong text for
        // translations or other languages.
        private bool IsJapaneseSourceForRuby =>
            string.IsNullOrEmpty(RawLanguage) ||
            string.Equals(RawLanguage, "japanese", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The check is "!= false", so a missing settings object or an unset flag still allows
        /// ruby. A null or empty RawLanguage counts as Japanese.
        /// </summary>
        public bool IsFirstValueRubyEnabled =>
            AppContext.Settings?.StreammingPanelProperties?.AllowRuby != false
                && IsJapaneseSourceForRuby;

        /// <summary>
        /// Rules apply in order: explicit opt-out, then an empty second line, then the case where
        /// the second line is shown in the source's own language (no only-translate, no
        /// auto-detect, translation socket name equal to RawLanguage), which uses the
        /// Japanese-source rule. Otherwise both the stored and the displayed translation language
        /// must be Japanese.
        /// </summary>
        public bool IsSecondValueRubyEnabled
        {
            get
            {
                if (AppContext.Settings?.StreammingPanelProperties?.AllowTranslateRuby == false)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(DisplayValueSecond))
                {
                    return false;
                }

                if (!this.GetIsOnlyTranslateForDisplay() &&
                    !this.GetIsAutoLangDetectForDisplay() &&
                    string.Equals(this.GetTranslationLangForDisplay().GetSocketLang(), RawLanguage, StringComparison.OrdinalIgnoreCase))
                {
                    return IsJapaneseSourceForRuby;
                }

                return RawTranslateLanguage == LangEnumes.jp &&
                       this.GetTranslationLangForDisplay() == (int)LangEnumes.jp;
            }
        }

        public bool IsFirstValueRightToLeft => IsSourceRightToLeft;
        public bool IsSecondValueRightToLeft => IsTranslationRightToLeft;



        public MessageStatusEnum Status { get; set; }

        public string FaceImageSrc { get; set; }
        public string CodeColor { get; set; }
        public string Background { get; set; }

        internal bool IsMeetingHistory { get; set; }
        public int? MixerInputSlot { get; set; }
        public double? MixerTextSize { get; set; }
        public System.Windows.Media.FontFamily? MixerTextFont { get; set; }
        public System.Windows.Media.Brush? MixerTextBrush { get; set; }
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [XmlIgnore]
        public ImageSource? MixerSpeakerIcon { get; set; }

        public Brush PanelTextColor { get; set; }
        public Brush PanelTranslateTextColor { get; set; }
         public DateTime DateTime { get; set; }
        public string SpeededAt { get; set; }
        public string AudioPath { get; set; }
        public ImageSource ImageFileName { get; set; }
        public string ImageS3Key { get; set; }

        public double ImageDisplayHeight { get; set; }
        public double ImageOriginalHeight { get; set; }

        /// <summary>
        /// Shows the translated text when translation display is enabled for this row, otherwise
        /// the raw recognized Content.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                return this.GetIsTranslationEnableForDisplay() ? this.GetTranslationContent() : Content;
            }
        }
        public string DisplayValueFirst => this.GetFirstValue();
        public string DisplayValueSecond => this.GetSecondValue();

        private string? _firstEmoji;

        /// <summary>
        /// A value that has been set wins. While the field is null, the getter computes the emoji
        /// from the content on every read without storing it.
        /// </summary>
        public string FirstEmoji
        {
            get => _firstEmoji ?? this.GetFirstEmoji();
            set => _firstEmoji = value;
        }

        /// <summary>
        /// Null whenever translation display is off for this row, so no emoji is shown beside an
        /// absent translation.
        /// </summary>
        public string SecondEmoji => this.GetIsTranslationEnableForDisplay() ? this.GetSecondEmoji() : null;

        /// <summary>
        /// Reading this property writes the reformatted text back into Content, so every read
        /// changes the source text and reformats it again. Example: "SPEAKER\n  ▶ point\nplain"
        /// yields "• point" and "plain" joined by Environment.NewLine.
        /// </summary>
        public string GPTContent
        {
            get
            {
                // Check for null or empty Content
                if (string.IsNullOrWhiteSpace(Content))
                {
                    return string.Empty;
                }

                // Reformat Content using the extension method
                Content = Content.ReformatSummary();

                // Process Content to ensure indentation with "•"
                var processedLines = Content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                                             .Skip(1) // Skip the SPEAKER line
                                             .Select(line =>
                                             {
                                                 // Only lines starting with the marker lose their
                                                 // leading whitespace; all other lines keep their
                                                 // indentation unchanged.
                                                 var trimmedLine = line.TrimStart();

                                                 // Replace the starting "▶" with "•"
                                                 if (trimmedLine.StartsWith("▶"))
                                                 {
                                                     return "•" + trimmedLine.Substring(1);
                                                 }

                                                 return line; // Keep other lines as-is
                                             });

                // Input may use either CRLF or LF. Output always uses the platform newline.
                return string.Join(Environment.NewLine, processedLines);
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Unlike CreateDisplayCopy, the copy keeps the original's PropertyChanged handlers and
        /// cached first emoji.
        /// </summary>
        public DisplayMessage Clone()
        {
            // 浅いコピー（参照型はすべて共有）で十分
            return (DisplayMessage)this.MemberwiseClone();
        }

        /// <summary>
        /// Off the UI thread, BeginInvoke queues the event and returns before handlers run. On the
        /// UI thread, or when no Application exists, the event is raised synchronously.
        /// </summary>
        public void NotifyAllPropertiesChanged()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() =>
                    PropertyChanged?.Invoke(this, AllPropertiesChanged));
            }
            else
            {
                PropertyChanged?.Invoke(this, AllPropertiesChanged);
            }
        }



    }
}
