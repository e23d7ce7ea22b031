/*
 * Runs one meeting captioning window. The constructor wires the message store, the scroll
 * controller, the throttled auto-scroll timer, the speech objects and the power-mode handler. It
 * then waits on window, mouse and state events. Closing is routed into ClosePanel and cancelled
 * unless the app itself is shutting down. UpdateUI re-applies the panel's properties and reloads
 * the message list. The fields carry the state that the other handlers of this class share:
 * meeting identity, WebSocket details, streaming-result maps, mixer sessions, translation speech
 * queues and audio-event playback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using ZalreLia.Audio.Mixer;
using ZalreLia.Audio.Recognition;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Features.KeywordMedia;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Networking;
using ZalreLia.Services.Speech;
using ZalreLia.Speech.AlternativeText;
using ZalreLia.Speech.RenlaNorRecognition;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;

namespace ZalreLia
{
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// The main window that opened this board; secondary panels, dialogs and logout go through it.
        /// </summary>
        internal MainWindow mainWindow;
        /// <summary>
        /// Set once Dispose has run; handlers queued earlier check it and return.
        /// </summary>
        private bool mIsDisposed;
        /// <summary>
        /// The recognizer and the script matcher exist only in the Standard profile.
        /// </summary>
        private SpeechToTextRENLANOR speechToTextByRENLANOR;
        private ScriptMatcher matcher;
        private readonly PanelStreamInitializationProfile initializationProfile;
        private readonly bool ownsPowerModeSubscription;
        private TranscriptScrollController transcriptScroll;
        private DispatcherTimer _autoScrollTimer;
        private int autoScrollGeneration;
        private MicIndicatorPresenter renlaNorMicIndicatorPresenter;
        private AzureTextToSpeechService azureTextToSpeechService;
        /// <summary>
        /// True while the typed text is read aloud by the local voice.
        /// </summary>
        private bool isSpeak;

        /// <summary>
        /// Resets the global cursor override to the arrow on every leave. IsMouseOverWindow stays
        /// true while the meeting context menu is open, so moving onto that menu does not count as
        /// leaving the window.
        /// </summary>
        private void WindowMouseLeave(object sender, MouseEventArgs e)
        {
            RefreshParentBorder();
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Arrow;
            if (MeetingContextMenu?.IsOpen == true)
                return;
            IsMouseOverWindow = false;
        }

        /// <summary>
        /// Sets the hover flag before the cursor is refreshed, so RefreshPanelCursor sees the
        /// window as hovered.
        /// </summary>
        private void WindowMouseEnter(object sender, MouseEventArgs e)
        {
            IsMouseOverWindow = true;
            RefreshPanelCursor();
        }

        /// <summary>
        /// Relies on the sender being this panel. The position is saved in both branches. The
        /// maximize and restore buttons are then swapped, so only the one that applies to the new
        /// state is visible.
        /// </summary>
        private void WindowStateChanged(object sender, System.EventArgs e)
        {
            PanelStream panelStream = sender as PanelStream;
            if (panelStream.WindowState == System.Windows.WindowState.Maximized)
            {
                SavePanelPosition();
                this.MaximizeGrid.Visibility = Visibility.Hidden;
                this.RestoreGrid.Visibility = Visibility.Visible;
            }
            else
            {
                SavePanelPosition();
                this.MaximizeGrid.Visibility = Visibility.Visible;
                this.RestoreGrid.Visibility = Visibility.Hidden;
            }
        }

        private void ActivatedStreamingPanel(object sender, System.EventArgs e)
        {
            ActivateChildWindow();
        }

        /// <summary>
        /// 表示中のサブウィンドウをアクティベートします。
        /// </summary>
        private void ActivateChildWindow()
        {
            // Brings the first visible child window forward whenever the board is activated,
            // passing cCountDown along with the board.
            ChildWindowActivationHelper.ActivateFirstVisible(this, cCountDown);
        }

        private void panelClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The close is let through only when the app is exiting, the dispatcher is shutting
            // down, or isSubWindowClosing is set. Without these checks the window could never
            // close during shutdown.
            if (App.IsAppExitRequested || (Application.Current?.Dispatcher?.HasShutdownStarted ?? false) || isSubWindowClosing)
                return;
            ClosePanel();
            // Cancelling after ClosePanel keeps the window object alive, so it can be shown again
            // later.
            e.Cancel = true;
        }

        /// <summary>
        /// The setter is private, so MeetingId gives outside code read-only access.
        /// </summary>
        private string meetingId { get; set; }
        public string MeetingId => meetingId;

        public string MeetingCreatedUserCode => meetingCreatedUserCode;

        public string password { get; set; }

        /// <summary>
        /// The lifecycle interface can only write the password and never read it back.
        /// </summary>
        string ITranscriptionBoardLifecycle.Password { set => password = value; }

        CWindowBase ITranscriptionBoardMeetingDialogHost.DialogOwner => this;

        void ITranscriptionBoardMeetingDialogHost.SetMeetingName(string name)
        {
            // A null name is shown as an empty string.
            MeetingName.Text = name ?? string.Empty;
        }

        /// <summary>
        /// Reports the transport's connection state directly, with no cached copy.
        /// </summary>
        public bool IsWebSocketRunning => meetingTransport.IsConnected;
        /// <summary>
        /// Exposes the injected store's collection, so every panel built on the same store shares
        /// one message list.
        /// </summary>
        internal ObservableCollectionEX<DisplayMessage> MeetingMessages => meetingMessageStore.Messages;

        bool ITranscriptionBoardLifecycle.IsClosed => IsClosed;

        /// <summary>
        /// 自社speech認識・翻訳による発話中（isSpeak || isTranslationSpeechActive）は認識エンジンを抑止する。
        /// </summary>
        public bool IsRecognitionSuppressedForSpeech => isSpeak || isTranslationSpeechActive;

        private bool AutoScroll
        {
            get => autoScrollState.IsEnabled;
            // Setting the current value again does nothing. A real change stops any running scroll
            // animation and the throttle timer, and clears IsPending. That way a Tick already
            // queued finds nothing pending and does not scroll.
            set
            {
                if (autoScrollState.IsEnabled == value)
                    return;
                CancelCaptionOrientationRestore();
                autoScrollState.IsEnabled = value;
                // Gives each on/off change a new autoScrollGeneration number.
                autoScrollGeneration++;
                scrollAnimator?.Stop();
                _autoScrollTimer?.Stop();
                autoScrollState.IsPending = false;
                // transcriptScroll is only assigned in the constructor after InitializeComponent,
                // so it can still be null here.
                if (transcriptScroll != null)
                    transcriptScroll.Enabled = value;
            }
        }

        private bool AutoScrollIconOn
        {
            get => autoScrollState.IsIconOn;
            // Always refreshes the button, even when the value has not changed.
            set
            {
                autoScrollState.IsIconOn = value;
                RefreshAutoScrollButton();
            }
        }

        /// <summary>
        /// 通信関連情報
        /// </summary>
        private readonly MeetingWebSocketTransport meetingTransport = new MeetingWebSocketTransport();
        private readonly MeetingWebSocketMessageRouter meetingMessageRouter = new MeetingWebSocketMessageRouter();
        /// <summary>
        /// These start empty and hold the URL, meeting and user code of the current WebSocket
        /// connection.
        /// </summary>
        private string currentWebSocketUrl = string.Empty;
        private string currentWebSocketMeetingId = string.Empty;
        private string currentWebSocketUserCode = string.Empty;

        private string meetingCreatedUserCode = "";

        /// <summary>
        /// Indicates whether this panel owns panel-level behavior.
        /// </summary>
        public bool IsPrimaryPanel { get; set; } = true;

        /// <summary>
        /// These are Windows Forms timers; their intervals and handlers are not set in the
        /// constructor.
        /// </summary>
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        System.Windows.Forms.Timer timerUsingRecognition = new System.Windows.Forms.Timer();
        public bool CurrentTopMostState = true;

        /// <summary>
        /// Starts true, as does moreOldMsg below.
        /// </summary>
        private bool recordSent = true;
        private readonly PanelStreamAutoScrollState autoScrollState = new PanelStreamAutoScrollState();
        private bool moreOldMsg = true;
        /// <summary>
        /// 翻訳付き発言1件ごとの「辞書ヒット有無」を記録する。
        /// resultId と、ユーザー（言語）をキーに保持する。
        /// </summary>
        private readonly object _streamingDictionaryHitLock = new object();
        /// <summary>
        /// Each of these maps uses strings as both keys and values; none of them is thread-safe by
        /// itself.
        /// </summary>
        private readonly Dictionary<string, bool> _streamingDictionaryHitByUser = new Dictionary<string, bool>();
        private readonly Dictionary<string, string> _streamingLanguageByUser = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _streamingLanguageByResultId = new Dictionary<string, string>();

        private readonly object _streamingResultIdLock = new object();
        /// <summary>
        /// Maps content to a streaming result id, and a final result id to its display id.
        /// </summary>
        private readonly Dictionary<string, string> _streamingResultIdByContent = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _streamingDisplayIdByFinalResultId = new Dictionary<string, string>();

        /// <summary>
        /// Starts at DateTime.MinValue, a time that is already past.
        /// </summary>
        private DateTime _autoCorrectTraceUntilUtc = DateTime.MinValue;
        private string _lastAutoCorrectTraceUid = string.Empty;

        /// <summary>
        /// 初期化を待つためのTaskCompletionSource
        /// </summary>
        TaskCompletionSource<bool> firstInitialized = new TaskCompletionSource<bool>();

        /// <summary>
        /// Created unsignalled. Each Set releases one waiting thread and then resets the event by
        /// itself.
        /// </summary>
        private readonly AutoResetEvent remarkAudioWorkAvailable = new AutoResetEvent(false);


        /// <summary>
        /// 参加者情報を保持するリスト
        /// </summary>
        public List<ParticipantsMeetingCommonModel.Participant> participants = new List<ParticipantsMeetingCommonModel.Participant>();

        public ObservableCollection<string> UsedAltText { get; } = new ObservableCollection<string>();

        public int totalOffset = 1;
        string chatGPTString = "";
        List<SpeakerItems> speakers = new List<SpeakerItems>();

        List<string> listLangText = new List<string> { };

        private KeyStoreHelper keyHelper = new KeyStoreHelper();

        object lockObject = new object();
        public string voice = "Microsoft Haruka";
        public string voiceSpeed = "medium";


        public string LastUsedAltText { get; private set; }

        /// <summary>
        /// Keyed by the pair of remark id and meeting id; the empty collection expression creates
        /// an empty dictionary.
        /// </summary>
        Dictionary<(int meetingRemarkId, int meetingId), string> SubTranslationDict = [];
        ObservableCollectionEX<DisplayMessage> SubMessages { get; set; }

        /// <summary>
        /// Holds deleted messages by remark id, so one entry is kept per remark.
        /// </summary>
        private readonly Dictionary<int, DisplayMessage> deletedMessagesByRemarkId = new Dictionary<int, DisplayMessage>();

        private readonly object _translationVoiceRandomLock = new object();
        private readonly PendingRemarkUpdates pendingRemarkUpdates = new PendingRemarkUpdates();

        /// <summary>
        /// Starts as an already completed task, so awaiting it before the first stop returns at
        /// once; the same applies to mixerStartTask.
        /// </summary>
        private Task mixerStopTask = Task.CompletedTask;
        private readonly MixerStatusModel mixerStatus = new MixerStatusModel();
        /// <summary>
        /// Keyed by the recognizer instance itself, so each SpeechToTextRENLANOR object maps to one
        /// mixer session.
        /// </summary>
        private readonly ConcurrentDictionary<SpeechToTextRENLANOR, MixerRenlaNorSession> mixerSpeechSessions
            = new ConcurrentDictionary<SpeechToTextRENLANOR, MixerRenlaNorSession>();

        private Task mixerStartTask = Task.CompletedTask;

        private readonly object mixerTranslationSync = new object();
        private readonly Dictionary<string, LocalMixerFinal> mixerLocalFinals = new Dictionary<string, LocalMixerFinal>();

        private readonly PanelQuietState quietState = new PanelQuietState();
        /// <summary>
        /// Both stopwatches begin timing when the panel is constructed.
        /// </summary>
        private readonly Stopwatch quietClock = Stopwatch.StartNew();
        private readonly Stopwatch backgroundInactivity = Stopwatch.StartNew();
        private readonly KeywordMediaPlayback keywordPlayback = new KeywordMediaPlayback();
        private readonly LatestOperationScope meetingSummaryOperations = new LatestOperationScope();

        /// <summary>
        /// 現在再生中のイベントサウンド一覧
        /// </summary>
        private readonly List<ActiveAudioEvent> activeAudioEvents = new List<ActiveAudioEvent>();
        /// <summary>
        /// 再生濫用抑制のための前回再生時刻.
        /// </summary>
        DateTime lastAudioEventDisplayedAtUtc = DateTime.MinValue;

        // 翻訳音声再生制御
        private readonly Queue<TranslationSpeechRequest> _translationSpeechQueue = new Queue<TranslationSpeechRequest>();
        /// <summary>
        /// Remembers the last translation text spoken for each remark id.
        /// </summary>
        private readonly Dictionary<int, string> _lastSpokenTranslationByRemarkId = new Dictionary<int, string>();
        /// <summary>
        /// System.Random is not thread-safe, so each of these instances needs its own
        /// synchronisation if it is used from several threads.
        /// </summary>
        private readonly Random _translationVoiceRandom = new Random();

        private readonly Random _audioEventRandom = new Random();

        #region コンストラクタ
        /// <summary>
        /// Uses the shared legacy message store and always subscribes to power-mode events.
        /// </summary>
        public PanelStream(MainWindow mainWindow)
            : this(mainWindow, LegacyMeetingMessageStore.Instance, subscribeToPowerEvents: true)
        {
        }

        internal PanelStream(
            MainWindow mainWindow,
            IMeetingMessageStore messageStore,
            bool subscribeToPowerEvents = true,
            PanelStreamInitializationProfile initializationProfile = PanelStreamInitializationProfile.Standard
        )
        {
            // A null store fails before any other setup takes place.
            meetingMessageStore = messageStore ?? throw new ArgumentNullException(nameof(messageStore));
            ownsPowerModeSubscription = subscribeToPowerEvents;
            this.initializationProfile = initializationProfile;

            // Any failure during construction is logged and rethrown, so the caller still sees the
            // exception.
            try
            {
                this.mainWindow = mainWindow;
                RegisterMeetingMessageHandlers();


                // Must come before the scroll controller is built, because that controller is
                // given lvMessages along with a test that picks items whose RemarkType is 0.
                InitializeComponent();
                InitializeHoverInputPanel();
                InitializeQuietMode();
                InitializeBoardBackground();

                // TranscriptScrollController を生成し、LayoutReset / AnchorRestoring を購読する
                // （XAML 初期化後かつ Loaded 前）
                transcriptScroll = new TranscriptScrollController(
                    lvMessages,
                    item => (item as ZalreLia.Models.DisplayMessage)?.RemarkType == RemarkTypeEnum.NonRemark);
                transcriptScroll.LayoutReset += OnTranscriptLayoutReset;
                // While the anchor is being restored, changes to the auto-scroll toggle are
                // suppressed for ProgrammaticIgnoreInterval.
                transcriptScroll.AnchorRestoring += (_, __) => SuppressAutoScrollToggle(PanelStreamAutoScrollState.ProgrammaticIgnoreInterval);

                // Only the Standard profile creates the recognizer and the script matcher; other
                // profiles leave them null.
                if (UsesStandardModeFeatures)
                {
                    speechToTextByRENLANOR = new SpeechToTextRENLANOR();
                    matcher = new ScriptMatcher();
                }

                this.Closing += panelClosing;
                this.mIsDisposed = false;

                // The message-list input hooks and the scroll animator set-up wait for Loaded,
                // after the visual tree exists.
                Loaded += (object obj, RoutedEventArgs args) => {
                    HookMessageListInputHandlers();
                    RequestScrollAnimatorInitialization();
                };

                _autoScrollTimer = new DispatcherTimer
                {
                    Interval = PanelStreamAutoScrollState.ThrottleInterval
                };
                // Works as a one-shot throttle: the timer stops itself and scrolls once, and only
                // if a request is still pending. For example, five requests within one
                // ThrottleInterval set IsPending once and lead to a single PerformAutoScroll.
                _autoScrollTimer.Tick += (_, __) =>
                {
                    _autoScrollTimer.Stop();
                    if (!autoScrollState.IsPending) return;
                    // IsPending is cleared before scrolling, so a request made during
                    // PerformAutoScroll is kept for the next tick.
                    autoScrollState.IsPending = false;
                    PerformAutoScroll();
                };
                // The mic indicator and the audio-event subscription exist only in the Standard
                // profile.
                if (UsesStandardModeFeatures)
                {
                    renlaNorMicIndicatorPresenter = new MicIndicatorPresenter();
                    AudioEventRecognitionService.Instance.AudioEventDetected += AudioEventRecognitionService_AudioEventDetected;
                }

                if (ownsPowerModeSubscription)
                {
                    // SystemEvents is static, so this handler keeps the panel reachable until it
                    // is removed.
                    Microsoft.Win32.SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                throw;
            }
        }

        protected bool UsesStandardModeFeatures => initializationProfile == PanelStreamInitializationProfile.Standard;

        private AzureTextToSpeechService GetAzureTextToSpeechService()
        {
            // Created on first use and reused afterwards. When mainWindow or its ApiContext is
            // null, a new Online ApiContext is used instead.
            if (azureTextToSpeechService == null)
            {
                azureTextToSpeechService = new AzureTextToSpeechService(mainWindow?.ApiContext ?? new ApiContext(SchemaVersionEnum.Online));
            }

            return azureTextToSpeechService;
        }

        /// <summary>
        /// Empty hook for subclasses; it does nothing in this class.
        /// </summary>
        public virtual void ActivateDisplayMode()
        {
        }

        protected virtual void ApplyDisplayModeAppearance()
        {
        }

        /// <summary>
        /// XAMLバインドしているオブジェクト宣言を再設定して、全体的に再描画する
        /// </summary>
        public void UpdateUI(bool isClearContent = false)
        {
            // The effective properties and recording setting are read once and shared by all the
            // appearance steps. Messages are reloaded after the appearance is applied.
            RefreshPanelMaximizeMode();
            var panelProperties = GetEffectivePanelProperties();
            var recordingSetting = GetDisplayRecordingSetting();

            ApplyMessageAppearance(panelProperties, recordingSetting);
            ApplyTextAppearance(panelProperties, recordingSetting);
            ApplyPanelControlVisibility();
            ApplyDisplayModeAppearance();
            RefreshMixerDisplay();
            RefreshQuietMode();

            ReloadMessages();

            // Clearing runs after the reload and only on the primary panel, so secondary panels
            // keep their content.
            if (isClearContent && IsPrimaryPanel)
            {
                ClearMessagesOnly();
            }
        }
        #endregion
    }
}
