/*
 * Holds the user's recording, language, translation, engine, speech-pause and proxy options as one
 * observable object. Every notifying property writes through SetField, which raises
 * PropertyChanged only when the new value differs under the default equality comparer, so
 * assigning an equal value is silent. Clone gives an independent working copy. In that copy the
 * speech-pause, mixer and threshold objects are copied rather than shared, and event subscribers
 * stay with the original.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZalreLia.Audio.Mixer;

namespace ZalreLia.Models
{
    public class RecordingSetting : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private bool isMicEnable;

        public bool IsMicEnable
        {
            get { return isMicEnable; }
            set { SetField(ref isMicEnable, value); }
        }

        private string id = string.Empty;

        public string Id
        {
            get { return id;}
            set { SetField(ref id, value); }
        }
        private string micName = string.Empty;
        public string MicName
        {
            get { return micName; }
            set { SetField(ref micName, value); }
        }

        private bool isSystemOutEnable;

        public bool IsSystemOutEnable
        {
            get { return isSystemOutEnable; }
            set { SetField(ref isSystemOutEnable, value); }
        }

        private string systemOutId = string.Empty;

        public string SystemOutId
        {
            get { return systemOutId; }
            set { SetField(ref systemOutId, value); }
        }
        private string systemOutName = string.Empty;
        public string SystemOutName
        {
            get { return systemOutName; }
            set { SetField(ref systemOutName, value); }
        }

        private bool isAudioDeviceAutoFollowOS = true;

        public bool IsAudioDeviceAutoFollowOS
        {
            get { return isAudioDeviceAutoFollowOS; }
            set { SetField(ref isAudioDeviceAutoFollowOS, value); }
        }

        private int lang;

        public int Lang
        {
            get { return lang; }
            set { SetField(ref lang, value); }
        }

        private bool isTranslationEnable;

        public bool IsTranslationEnable
        {
            get { return isTranslationEnable; }
            set { SetField(ref isTranslationEnable, value); }
        }

        private int translationLang = 1;

        public int TranslationLang
        {
            get { return translationLang; }
            set { SetField(ref translationLang, value); }
        }

        private bool isOnlyTranslate;

        public bool IsOnlyTranslate
        {
            get { return isOnlyTranslate; }
            set { SetField(ref isOnlyTranslate, value); }
        }

        private bool isSpeakTranslatedText;

        public bool IsSpeakTranslatedText
        {
            get { return isSpeakTranslatedText; }
            set { SetField(ref isSpeakTranslatedText, value); }
        }

        private bool isLanguageFlagVisible = true;

        public bool IsLanguageFlagVisible
        {
            get { return isLanguageFlagVisible; }
            set { SetField(ref isLanguageFlagVisible, value); }
        }

        private bool isAutoLangDetect;

        public bool IsAutoLangDetect
        {
            get { return isAutoLangDetect; }
            set { SetField(ref isAutoLangDetect, value); }
        }

        private bool isChatGPTSummarize;

        public bool IsChatGPTSummarize
        {
            get { return isChatGPTSummarize; }
            set { SetField(ref isChatGPTSummarize, value); }
        }

        private bool isAnnounceMode;

        public bool IsAnnounceMode
        {
            get { return isAnnounceMode; }
            set { SetField(ref isAnnounceMode, value); }
        }

        /// <summary>
        /// This is a plain auto-property, so replacing the mixer raises no PropertyChanged, unlike
        /// the other settings here.
        /// </summary>
        public MixerConfiguration Mixer { get; set; } = new MixerConfiguration();

        private bool isUseMyEngine;
        public bool IsUseMyEngine
        {
            get { return isUseMyEngine; }
            set { SetField(ref isUseMyEngine, value); }
        }

        private string myEngineEndpointId = "0";

        public string MyEngineEndpointId
        {
            get { return myEngineEndpointId; }
            set { SetField(ref myEngineEndpointId, value); }
        }

        private bool isDiarization;

        public bool IsDiarization
        {
            get { return isDiarization; }
            set { SetField(ref isDiarization, value); }
        }

        private bool isVoicePrintScoreTestMode;

        public bool IsVoicePrintScoreTestMode
        {
            get { return isVoicePrintScoreTestMode; }
            set { SetField(ref isVoicePrintScoreTestMode, value); }
        }

        /// <summary>
        /// Defaults to 55. The setter accepts any double and does no clamping or range check.
        /// </summary>
        private double voicePrintMatchThresholdPercent = 55d;

        public double VoicePrintMatchThresholdPercent
        {
            get { return voicePrintMatchThresholdPercent; }
            set { SetField(ref voicePrintMatchThresholdPercent, value); }
        }

        private bool isAudioEventRecognitionEnabled;

        public bool IsAudioEventRecognitionEnabled
        {
            get { return isAudioEventRecognitionEnabled; }
            set { SetField(ref isAudioEventRecognitionEnabled, value); }
        }

        private Dictionary<string, double> audioEventThresholds = new();

        /// <summary>
        /// SetField compares dictionaries by reference. Adding, removing or changing entries in the
        /// existing dictionary therefore raises no PropertyChanged; only assigning a different
        /// dictionary instance does.
        /// </summary>
        public Dictionary<string, double> AudioEventThresholds
        {
            get { return audioEventThresholds; }
            set { SetField(ref audioEventThresholds, value); }
        }

        private bool isAutoCorrect;

        public bool IsAutoCorrect
        {
            get { return isAutoCorrect; }
            set { SetField(ref isAutoCorrect, value); }
        }

        private bool isAltTextFeatureEnable;

        public bool IsAltTextFeatureEnable
        {
            get { return isAltTextFeatureEnable; }
            set { SetField(ref isAltTextFeatureEnable, value); }
        }

        private bool isAltTextActive;

        public bool IsAltTextActive
        {
            get { return isAltTextActive; }
            set { SetField(ref isAltTextActive, value); }
        }

        /// <summary>
        /// 0 = 短/min, 1 = 中/normal, 2 = 長/max.
        /// </summary>
        private int separation = 1;

        /// <summary>
        /// When SpeechSeparation is null, SpeechSeparationSettings.LegacyMilliseconds turns this
        /// into 100, 300 or 800 ms, and any value other than 1 or 2 maps to 100 ms.
        /// </summary>
        public int Separation
        {
            get { return separation; }
            set { SetField(ref separation, value); }
        }

        private SpeechSeparationSettings? speechSeparation;

        /// <summary>
        /// When this is null, SpeechSeparationSettings.From builds settings from Separation
        /// instead. Reassigning the same instance after editing it in place raises no event,
        /// because the comparison is by reference.
        /// </summary>
        public SpeechSeparationSettings? SpeechSeparation
        {
            get { return speechSeparation; }
            set { SetField(ref speechSeparation, value); }
        }

        private bool isProxyEnable;

        public bool IsProxyEnable
        {
            get { return isProxyEnable; }
            set { SetField(ref isProxyEnable, value); }
        }

        private bool isUseDefaultCredentialsForManualProxy;

        public bool IsUseDefaultCredentialsForManualProxy
        {
            get { return isUseDefaultCredentialsForManualProxy; }
            set { SetField(ref isUseDefaultCredentialsForManualProxy, value); }
        }

        private string proxyHost = string.Empty;

        public string ProxyHost
        {
            get { return proxyHost; }
            set { SetField(ref proxyHost, value); }
        }

        private string proxyPort = string.Empty;

        public string ProxyPort
        {
            get { return proxyPort; }
            set { SetField(ref proxyPort, value); }
        }

        private string proxyUser = string.Empty;

        public string ProxyUser
        {
            get { return proxyUser; }
            set { SetField(ref proxyUser, value); }
        }

        private string proxyPassword = string.Empty;

        public string ProxyPassword
        {
            get { return proxyPassword; }
            set { SetField(ref proxyPassword, value); }
        }

        /// <summary>
        /// JsonIgnore keeps this flag and the next two out of what Newtonsoft.Json writes and
        /// reads, so they hold false or null after loading. MemberwiseClone in Clone still copies
        /// them.
        /// </summary>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        internal bool PreserveEncryptedProxyPassword { get; set; }

        [Newtonsoft.Json.JsonIgnoreAttribute]
        internal string? EncryptedProxyPasswordFallback { get; set; }

        [Newtonsoft.Json.JsonIgnoreAttribute]
        internal bool ProxyPasswordDecryptionWarningShown { get; set; }

        private string selectedSpeechEndpointId = "0";

        public string SelectedSpeechEndpointId
        {
            get { return selectedSpeechEndpointId; }
            set { SetField(ref selectedSpeechEndpointId, value); }
        }

        private bool isBatterySaveMode;
        /// <summary>
        /// バッテリーセーブモードが有効かどうかを示します。
        /// </summary>
        /// <remarks>
        /// <para>
        /// バッテリーセーブモードの状態を変更すると、<see cref="PropertyChanged"/> イベントが発生します。
        /// </para>
        /// </remarks>
        public bool IsBatterySaveMode
        {
            get { return isBatterySaveMode; }
            set { SetField(ref isBatterySaveMode, value); }
        }

        /// <summary>
        /// 現在の設定をディープコピーします。
        /// プロパティ変更通知の購読はコピーしません。
        /// </summary>
        public RecordingSetting Clone()
        {
            // MemberwiseClone copies every field, including the JsonIgnore proxy members. The
            // mutable reference-type fields are then replaced below with copies so edits to the
            // clone don't reach this instance.
            var clone = (RecordingSetting)MemberwiseClone();
            // MemberwiseClone also copies the event's delegate. Without this line, changes to a
            // working copy would notify every view subscribed to the live settings.
            clone.PropertyChanged = null;
            // SpeechSeparationSettings.Clone also normalises the copy: it clamps
            // CommonMilliseconds to 100-800 and recomputes UseLanguagePresets from whether any
            // language entries exist. The clone can therefore differ from its source.
            clone.speechSeparation = speechSeparation?.Clone();
            // A null mixer becomes a fresh default configuration instead of staying null.
            clone.Mixer = Mixer?.Clone() ?? new MixerConfiguration();
            // Builds a new dictionary with the same entries so threshold edits on the clone stay
            // separate; null becomes an empty dictionary.
            clone.audioEventThresholds = audioEventThresholds == null
                ? new Dictionary<string, double>()
                : new Dictionary<string, double>(audioEventThresholds);
            return clone;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Returns false and notifies nothing for an equal value, so setting Lang to 2 twice
            // raises one event. For the dictionary and SpeechSeparationSettings, equal means the
            // same instance.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            // The field is written before notifying so handlers that read the property already see
            // the new value.
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
