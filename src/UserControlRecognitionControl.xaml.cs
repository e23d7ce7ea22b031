/*
 * Drives the reception screen: it fills the microphone and language choices from saved settings
 * and the active capture endpoints, runs short-lived NAudio captures that draw level meters before
 * recognition, and hands the chosen devices and languages to a TransparentConversationCoordinator
 * once a queued server language update succeeds. Coordinator callbacks come back through the UI
 * dispatcher and go on to the caption board display owned by the main window. Several pieces of
 * state are shared across handlers: the isRefreshing guard that stops changes made in code from
 * saving settings or writing endpoint volume, the cached same-microphone flag, and the pending
 * automatic-start flag with its timer. Previews and recognition never overlap: starting
 * recognition stops the previews, and every stop path restarts them.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ZalreLia.Audio.Capture;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Features.TransparentConversation.Presentation;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Audio;
using ZalreLia.Services.Settings;
using ZalreLia.Speech.TransparentConversation;
using ZalreLia.UI.Shared;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;

namespace ZalreLia
{
    /// <summary>
    /// 受付画面で二つのマイクと言語を選び、音声認識の結果を文字起こしボードへ送る操作UIです。
    /// </summary>
    /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
    public partial class UserControlRecognitionControl : UserControl, IDisposable
    {
        /// <summary>
        /// Order of the visitor translation buttons. InitializeLanguages appends every other
        /// LangEnumes value after these, so a value missing from this list still gets a button,
        /// placed at the end.
        /// </summary>
        private static readonly LangEnumes[] VisitorPriorityLanguageOrder =
        [
            LangEnumes.jp,
            LangEnumes.kr,
            LangEnumes.zh,
            LangEnumes.tw,
            LangEnumes.en,
            LangEnumes.hk,
            LangEnumes.th,
            LangEnumes.ph,
            LangEnumes.vi,
            LangEnumes.id,
            LangEnumes.my,
            LangEnumes.ei,
            LangEnumes.hi,
            LangEnumes.tr,
            LangEnumes.mn,
            LangEnumes.ar,
            LangEnumes.fr,
            LangEnumes.de,
            LangEnumes.it,
            LangEnumes.es,
            LangEnumes.pt,
            LangEnumes.br
        ];
        /// <summary>入力音量が推奨範囲より低いときのメーター色です。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private static readonly Brush MicPreviewLowBrush = Brushes.RoyalBlue;
        /// <summary>入力音量が推奨範囲にあるときのメーター色です。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private static readonly Brush MicPreviewRecommendedBrush = Brushes.MediumSeaGreen;
        /// <summary>入力音量が推奨範囲より高いときのメーター色です。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private static readonly Brush MicPreviewHighBrush = Brushes.Red;

        /// <summary>
        /// Validity check captured when recognition actually starts. StopRecognitionWithDebugInfo
        /// invokes it to decide whether a final debug report still belongs to the same user,
        /// display and meeting, and then clears it.
        /// </summary>
        private Func<bool> recognitionDebugContext;
        /// <summary>
        /// Hands out debug-report operations. Cancel makes the outstanding ones stale, and
        /// CompleteLanguageUpdate relies on that to abandon a pending recognition start after a
        /// newer selection change.
        /// </summary>
        private readonly ReceptionDebugInfoNotifications debugInfoNotifications = new();
        private readonly TransparentConversationKeyboardInput keyboardSubmission = new();
        /// <summary>
        /// keyboardNetworkAvailable and keyboardPowerSuspended are combined in
        /// RefreshKeyboardInputAvailability. SubmitKeyboardInputAsync checks them again before a
        /// send and while it runs.
        /// </summary>
        private bool keyboardNetworkAvailable = true;
        private bool keyboardPowerSuspended;
        private readonly TransparentConversationCoordinator coordinator = new();
        /// <summary>
        /// The display whose KeywordMediaChanged event is currently subscribed. It is kept apart
        /// from TransparentDisplay so the handler can be removed from the old display after the
        /// main window swaps it.
        /// </summary>
        private Features.TransparentConversation.Presentation.ITransparentConversationDisplay keywordDisplay;
        private readonly MainWindow mainWindow;
        /// <summary>
        /// Preview captures, used only while the coordinator is stopped. Each one is owned here
        /// until StopPreview or ReleasePreview disposes it.
        /// </summary>
        private WaveInEvent previewA;
        private WaveInEvent previewB;
        private readonly List<RadioButton> translationButtons = [];
        /// <summary>
        /// Set while controls are changed in code, so the selection and slider handlers skip saving
        /// settings, writing endpoint volume and mirroring to the other side.
        /// </summary>
        private bool isRefreshing;
        private bool disposed;
        /// <summary>
        /// Volatile because PreviewA_DataAvailable reads it on the capture callback thread while
        /// UpdateSelectedMicrophoneMode writes it on the UI thread.
        /// </summary>
        private volatile bool selectedMicrophonesAreSame;
        private DispatcherTimer automaticRecognitionStartTimer;
        /// <summary>
        /// True from RequestAutomaticRecognitionStart until the start runs or is cancelled. Timer
        /// ticks act only while it is set.
        /// </summary>
        private bool automaticRecognitionStartPending;
        /// <summary>The success callback of the most recently queued recognition start.</summary>
        private Action pendingRecognitionStart;
        /// <summary>
        /// Latest recognition level per side, starting at negative infinity (silence). The button
        /// indicator shows the louder of the two.
        /// </summary>
        private double latestRecognitionLevelA = double.NegativeInfinity;
        private double latestRecognitionLevelB = double.NegativeInfinity;
        /// <summary>
        /// Meter scale: -60 to 0 dBFS maps to an empty to full bar, and -30 to -10 dBFS is the
        /// range drawn in the recommended colour.
        /// </summary>
        private const double MicPreviewMinDbfs = -60;
        private const double MicPreviewRecommendedMinDbfs = -30;
        private const double MicPreviewRecommendedMaxDbfs = -10;
        private const double MicPreviewMaxDbfs = 0;

        /// <summary>メインウィンドウが保持する文字起こしボードの表示です。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private Features.TransparentConversation.Presentation.ITransparentConversationDisplay TransparentDisplay => mainWindow.TransparentConversationDisplay;
        /// <summary>認識が実行中、または開始操作中かどうかを示します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        internal bool IsRecognitionRunning => coordinator.IsRunning || RecognitionToggle.IsChecked == true;

        /// <summary>
        /// Builds only the XAML tree and the popup wiring. It is private, so every instance also
        /// passes through the public constructor that attaches the main window.
        /// </summary>
        private UserControlRecognitionControl()
        {
            InitializeComponent();
            InitializeReceptionLayout();
        }

        /// <summary>メインウィンドウに接続して受付画面を初期化します。</summary>
        /// <param name="mainWindow">受付画面を所有するメインウィンドウです。</param>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        public UserControlRecognitionControl(MainWindow mainWindow)
            : this()
        {
            // A null window throws at once, because TransparentDisplay, the API context and the
            // settings refresh all go through it.
            this.mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            this.mainWindow.TransparentConversationDisplayChanged += ConnectKeywordDisplay;
            // The direct call attaches to the display the main window already holds. The event
            // keeps keywordDisplay following later replacements.
            ConnectKeywordDisplay(this, EventArgs.Empty);
            InitializeKeyboardInput();
            coordinator.StreamingTextReceived += Coordinator_StreamingTextReceived;
            // Assigned as a single delegate whose bool result reports whether the caption board
            // accepted the final text.
            coordinator.FinalTextAcceptedHandler = Coordinator_FinalTextReceived;
            coordinator.MicrophoneLevelChanged += Coordinator_MicrophoneLevelChanged;
            coordinator.UploadedAudioReceived += AudioRemarkLinkStore.RecordUpload;
            coordinator.UsageLimitReached += Coordinator_UsageLimitReached;
            // The recording-time check always passes for this screen.
            coordinator.SetRecordingTimeHandler = () => true;
            // While no display is attached, the meeting id falls back to an empty string.
            coordinator.MeetingIdProvider = () => TransparentDisplay?.MeetingId ?? string.Empty;
            // Languages must be set up before RefreshFromSettings, which checks each translation
            // button against the saved visitor language.
            InitializeLanguages();
            RefreshFromSettings();
        }

        /// <summary>受付モードに入ったとき、設定を更新しすべての起動条件がそろった場合のみ認識を開始します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        public void OnOpening()
        {
            // Does nothing for a disposed control or when the current user is not in reception
            // mode.
            if (disposed || !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception))
            {
                return;
            }

            // Settings are re-read and previews restarted only while stopped, so a running session
            // keeps the microphones it was started with.
            if (!coordinator.IsRunning)
            {
                RefreshFromSettings();
                StartPreviews();
            }

            // Runs every time. RequestAutomaticRecognitionStart itself returns when recognition is
            // already running or the toggle is checked.
            RequestAutomaticRecognitionStart();
        }

        /// <summary>
        /// Stops everything before a power change. Returns whether recognition was running or
        /// starting, which the caller passes to ResumeRecognitionAfterPowerChange.
        /// </summary>
        internal bool SuspendRecognitionForPowerChange()
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous here, unlike the other cross-thread entry points, because
                // the caller needs the returned state.
                return Dispatcher.Invoke(SuspendRecognitionForPowerChange);
            }

            if (disposed)
            {
                return false;
            }

            // Read before anything is stopped. A start still waiting for its language update
            // counts as active through the checked toggle.
            var wasActive = coordinator.IsRunning || RecognitionToggle.IsChecked == true;
            keyboardPowerSuspended = true;
            InvalidateKeyboardInput();
            RefreshKeyboardInputAvailability();
            CancelAutomaticRecognitionStart();
            StopPreviews();
            StopRecognitionWithDebugInfo();
            RecognitionToggle.IsChecked = false;
            // The toggle stays disabled until ResumeRecognitionAfterPowerChange, so staff cannot
            // restart recognition while suspended.
            RecognitionToggle.IsEnabled = false;
            ApplyInactiveRecognitionButtonAppearance();
            return wasActive;
        }

        /// <summary>
        /// Undoes SuspendRecognitionForPowerChange. With shouldResume true it schedules the same
        /// automatic start used on opening, which still waits until the screen is visible and the
        /// caption board connection is running.
        /// </summary>
        internal void ResumeRecognitionAfterPowerChange(bool shouldResume)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ResumeRecognitionAfterPowerChange(shouldResume)));
                return;
            }

            if (disposed)
            {
                return;
            }

            RecognitionToggle.IsEnabled = true;
            keyboardPowerSuspended = false;
            RefreshKeyboardInputAvailability();
            if (shouldResume)
            {
                RequestAutomaticRecognitionStart();
            }
            else
            {
                // Otherwise only the level previews come back, and recognition stays off until
                // staff start it.
                StartPreviews();
            }
        }

        /// <summary>
        /// Marshalled asynchronously, so a call from a background thread returns before the UI
        /// shows the new state.
        /// </summary>
        internal void SetNetworkAvailability(bool isAvailable)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetNetworkAvailability(isAvailable)));
                return;
            }

            if (disposed)
            {
                return;
            }

            RecognitionToggle.IsEnabled = isAvailable && !keyboardPowerSuspended;
            keyboardNetworkAvailable = isAvailable;
            // Losing the network drops any keyboard submission in flight before availability is
            // refreshed.
            if (!isAvailable)
            {
                InvalidateKeyboardInput();
            }
            RefreshKeyboardInputAvailability();
            if (isAvailable)
            {
                // On reconnect only the previews restart; recognition is not started here.
                if (!keyboardPowerSuspended) StartPreviews();
                return;
            }

            // Without a network the session ends the same way as a manual stop, except that the
            // toggle stays disabled by the assignment above.
            CancelAutomaticRecognitionStart();
            StopRecognitionWithDebugInfo();
            RecognitionToggle.IsChecked = false;
            ApplyInactiveRecognitionButtonAppearance();
            SetConfigurationEnabled(true);
            // Previews use only local devices, so the meters keep working offline.
            if (!keyboardPowerSuspended) StartPreviews();
        }
        /// <summary>操作に必要な言語の一覧を準備します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void InitializeLanguages()
        {
            // Combo items are every LangEnumes value in declaration order. Each is wrapped so
            // DisplayMemberPath shows the localized name while SelectedValue yields the enum.
            var languages = Enum.GetValues<LangEnumes>();
            SourceLanguageSelection.ItemsSource = languages.Select(language => new LanguageChoice(language, GetDisplayName(language))).ToList();
            SourceLanguageSelection.SelectedValuePath = "Language";
            // Distinct keeps the first occurrence, so the prioritised languages stay at the front
            // and the rest follow in enum order with no duplicates.
            var orderedLanguages = VisitorPriorityLanguageOrder.Concat(languages).Distinct().ToArray();
            foreach (var language in orderedLanguages)
            {
                // All buttons share one GroupName, so at most one is checked.
                // GetSelectedTranslationLanguage reads its language back from Tag.
                var button = new RadioButton
                {
                    Content = GetDisplayName(language),
                    GroupName = "TransparentTranslationLanguage",
                    Style = (Style)FindResource("LanguageRadioButtonStyle"),
                    Tag = language
                };
                button.Click += TranslationLanguageButton_Click;
                translationButtons.Add(button);
                TranslationLanguagePanel.Children.Add(button);
            }
        }

        /// <summary>画面の状態を設定に合わせて更新します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void RefreshFromSettings()
        {
            // Skipped while recognition runs, so the device lists and selections the coordinator
            // was started with are not replaced.
            if (coordinator.IsRunning)
            {
                return;
            }

            // The assignments below raise the selection and slider handlers. This flag stops those
            // handlers from saving settings, restarting previews or writing endpoint volume.
            isRefreshing = true;
            try
            {
                var microphones = GetActiveMicrophones();
                MicrophoneASelection.ItemsSource = microphones;
                MicrophoneBSelection.ItemsSource = microphones;
                var setting = AppContext.Settings.TransparentConversation;
                // Saved ids win. Otherwise A takes the first device and B takes the second, or the
                // first when only one exists, which puts both sides on the same microphone. With
                // no devices both stay null, and StartRecognition refuses to start.
                var selectedA = microphones.FirstOrDefault(device => device.Id == setting.MicrophoneAId) ?? microphones.FirstOrDefault();
                var selectedB = microphones.FirstOrDefault(device => device.Id == setting.MicrophoneBId)
                    ?? microphones.Skip(1).FirstOrDefault()
                    ?? microphones.FirstOrDefault();

                MicrophoneASelection.SelectedItem = selectedA;
                MicrophoneBSelection.SelectedItem = selectedB;
                // Must come after both selections, because the gain refreshes and the previews
                // read the cached same-microphone flag.
                UpdateSelectedMicrophoneMode();
                // Stored language ints outside LangEnumes fall back to jp for the speaker and en
                // for the visitor.
                var languageA = Enum.IsDefined(typeof(LangEnumes), setting.LanguageA) ? (LangEnumes)setting.LanguageA : LangEnumes.jp;
                var languageB = Enum.IsDefined(typeof(LangEnumes), setting.LanguageB) ? (LangEnumes)setting.LanguageB : LangEnumes.en;
                SourceLanguageSelection.SelectedValue = languageA;
                foreach (var button in translationButtons)
                {
                    button.IsChecked = (LangEnumes)button.Tag == languageB;
                }
                RefreshTranslationLanguageCaption();
                // The combo index is the ReceptionDisplayMode value, so the item order must follow
                // the enum; DisplayModeSelection_SelectionChanged casts back the same way.
                DisplayModeSelection.SelectedIndex = (int)AppContext.Settings.TransparentConversation.EffectiveDisplayMode;
                // Loads the current endpoint volume and the per-device in-app boost into the
                // sliders for both sides.
                RefreshGain(ConversationSide.A);
                RefreshGain(ConversationSide.B);
                RefreshSoftwareGain(ConversationSide.A);
                RefreshSoftwareGain(ConversationSide.B);
            }
            finally
            {
                isRefreshing = false;
            }
        }

        /// <summary>有効な録音デバイスの一覧を取得します。</summary>
        /// <returns>使用できるマイクの一覧。</returns>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private static List<MicrophoneChoice> GetActiveMicrophones()
        {
            // Returns an empty or partial list instead of throwing when enumeration fails. Callers
            // then see no selection and cannot start.
            var microphones = new List<MicrophoneChoice>();
            try
            {
                // Uses the application's shared enumerator when one is set; a fallback one is
                // disposed here.
                var sharedEnumerator = App.DeviceEnumerator;
                using var ownedEnumerator = sharedEnumerator == null ? new MMDeviceEnumerator() : null;
                var enumerator = sharedEnumerator ?? ownedEnumerator;
                foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    using (device)
                    {
                        microphones.Add(new MicrophoneChoice(device.ID, device.FriendlyName));
                    }
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            return microphones;
        }

        /// <summary>予約中の自動開始を取り消し、認識の開始と停止を切り替えます。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void RecognitionToggle_Click(object sender, RoutedEventArgs e)
        {
            // A manual click overrides any pending automatic start. IsChecked already holds the
            // new state when Click fires.
            CancelAutomaticRecognitionStart();
            if (RecognitionToggle.IsChecked == true) StartRecognition();
            else StopRecognition();
        }

        /// <summary>接続完了または再接続後に認識開始を一度だけ予約します。</summary>
        private void RequestAutomaticRecognitionStart()
        {
            // Makes no reservation when already running or starting, so repeated openings and
            // resumes do not stack starts.
            if (disposed
                || !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception)
                || coordinator.IsRunning
                || RecognitionToggle.IsChecked == true)
            {
                return;
            }

            automaticRecognitionStartPending = true;
            // The timer is created once and reused until DisposeAutomaticRecognitionStartTimer
            // drops it.
            if (automaticRecognitionStartTimer == null)
            {
                automaticRecognitionStartTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                automaticRecognitionStartTimer.Tick += AutomaticRecognitionStartTimer_Tick;
            }

            // Stop then Start restarts the 500 ms interval. The immediate try below starts at once
            // if the caption board is already connected; otherwise the timer retries every 500 ms
            // until it is.
            automaticRecognitionStartTimer.Stop();
            automaticRecognitionStartTimer.Start();
            TryStartRecognitionAutomatically();
        }

        /// <summary>接続待ち中に起動条件の成立を定期確認します。</summary>
        private void AutomaticRecognitionStartTimer_Tick(object sender, EventArgs e)
        {
            TryStartRecognitionAutomatically();
        }

        /// <summary>画面が表示中で文字起こしボードへの接続が完了したときに認識を開始します。</summary>
        private void TryStartRecognitionAutomatically()
        {
            // A cancelled reservation, disposal or leaving reception mode ends the polling instead
            // of waiting.
            if (!automaticRecognitionStartPending
                || disposed
                || !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception))
            {
                CancelAutomaticRecognitionStart();
                return;
            }

            // Keeps polling while the control is hidden or the caption board connection is not yet
            // running.
            if (!IsVisible || TransparentDisplay?.IsWebSocketRunning != true)
            {
                return;
            }

            // Cancelling first stops the timer from firing a second start. The toggle is checked
            // because CompleteRecognitionStart ignores a start whose toggle is unchecked.
            CancelAutomaticRecognitionStart();
            RecognitionToggle.IsChecked = true;
            StartRecognition();
        }

        /// <summary>予約中の自動開始と監視タイマーをなかったことにします。</summary>
        private void CancelAutomaticRecognitionStart()
        {
            automaticRecognitionStartPending = false;
            automaticRecognitionStartTimer?.Stop();
        }

        /// <summary>自動開始の予約を取り消し、監視タイマーを解放します。</summary>
        private void DisposeAutomaticRecognitionStartTimer()
        {
            CancelAutomaticRecognitionStart();
            if (automaticRecognitionStartTimer == null)
            {
                return;
            }

            // The handler is unhooked before the reference is dropped. A later
            // RequestAutomaticRecognitionStart creates a fresh timer.
            automaticRecognitionStartTimer.Tick -= AutomaticRecognitionStartTimer_Tick;
            automaticRecognitionStartTimer = null;
        }
        /// <summary>文字起こしボードの発言を消去します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void ClearRemarksButton_Click(object sender, RoutedEventArgs e)
        {
            TransparentDisplay?.ClearMessages();
        }

        /// <summary>選択された表示モードを保存し、翻訳ミラー設定を反映します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void DisplayModeSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during RefreshFromSettings and while the combo has no selection (index -1).
            if (isRefreshing || DisplayModeSelection.SelectedIndex < 0)
            {
                return;
            }

            AppContext.Settings.TransparentConversation.DisplayMode = (ReceptionDisplayMode)DisplayModeSelection.SelectedIndex;
            // The mirror flag is recomputed from the new display mode before saving, and the main
            // window then re-reads it.
            AppContext.Settings.TransparentConversation.IsTranslationMirrorEnabled = AppContext.Settings.TransparentConversation.ShouldMirrorTranslation;
            AppContext.SaveSettings();
            mainWindow.RefreshTranslationMirrorSetting();
        }

        /// <summary>認識処理を開始します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void StartRecognition()
        {
            if (disposed)
            {
                return;
            }

            // Every failed check throws, so one catch resets the toggle and restarts previews
            // through HandleRecognitionStartFailure.
            try
            {
                ApplicationModePolicy.RequireActive(AppContext.User, ApplicationStartupMode.Reception);
                // Starting requires a running caption board connection. The automatic path waits
                // for it; a manual click fails immediately.
                if (TransparentDisplay?.IsWebSocketRunning != true)
                {
                    throw new InvalidOperationException("文字起こしボードの接続が完了していません。少し待ってから再度お試しください。");
                }

                if (MicrophoneASelection.SelectedItem is not MicrophoneChoice microphoneA
                    || MicrophoneBSelection.SelectedItem is not MicrophoneChoice microphoneB
                    || SourceLanguageSelection.SelectedItem is not LanguageChoice languageA
                    || GetSelectedTranslationLanguage() is not LangEnumes languageB)
                {
                    throw new InvalidOperationException("2本のマイクと2つの言語を選択してください。");
                }

                // Previews stop before the session starts, and the microphone combos are locked so
                // no selection handler restarts them while the language update is pending.
                StopPreviews();
                SaveSettings(microphoneA, languageA.Language, microphoneB, languageB);
                SetConfigurationEnabled(false);

                // Recognition starts only once the queued language update comes back OK.
                // CompleteRecognitionStart then opens the microphones, and a failing status goes
                // to HandleRecognitionStartFailure. A false return means nothing was queued,
                // because there is no API context or the app is not in reception mode.
                if (!QueueLanguageUpdate(languageA.Language, languageB, () => CompleteRecognitionStart(microphoneA, languageA.Language, microphoneB, languageB), HandleRecognitionStartFailure))
                {
                    throw new InvalidOperationException("言語設定を送信できませんでした。");
                }
            }
            catch (Exception ex)
            {
                HandleRecognitionStartFailure(ex.Message);
            }
        }

        /// <summary>
        /// 言語更新の完了後、開始操作が続いていれば選択中のマイクで認識を開始します。
        /// </summary>
        private void CompleteRecognitionStart(MicrophoneChoice microphoneA, LangEnumes languageA, MicrophoneChoice microphoneB, LangEnumes languageB)
        {
            // Drops the start if staff unchecked the toggle, the control was disposed or the mode
            // changed while the language update was pending.
            if (disposed || RecognitionToggle.IsChecked != true || !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception))
            {
                return;
            }

            try
            {
                // Previews reopened while the language update was pending are closed again.
                StopPreviews();
                // The in-app boost for each microphone comes from settings keyed by device id, so
                // both sides get the same value when they share a device.
                coordinator.Start(microphoneA.Id, microphoneA.Name, languageA, microphoneB.Id, microphoneB.Name, languageB, GetSoftwareGain(microphoneA), GetSoftwareGain(microphoneB));
                SetConfigurationEnabled(false);
                // Active colour. The indicator ellipse also takes this fill once the input level
                // reaches the recommended range.
                RecognitionToggle.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(88, 88, 233));
                RecognitionToggle.ToolTip = "音声認識を停止";
            }
            catch (Exception ex)
            {
                HandleRecognitionStartFailure(ex.Message);
            }
        }

        /// <summary>
        /// Shared failure path for the synchronous checks and the asynchronous language-update
        /// callback. It returns the screen to the stopped state with previews running.
        /// </summary>
        private void HandleRecognitionStartFailure(string message)
        {
            ClsLog.Error($"TransparentConversation[start-failed] {message}");
            RecognitionToggle.IsChecked = false;
            ApplyInactiveRecognitionButtonAppearance();
            SetConfigurationEnabled(true);
            StartPreviews();
        }

        /// <summary>認識処理を停止します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void StopRecognition()
        {
            // Cancelling before stopping keeps a pending timer from restarting recognition right
            // after the stop.
            CancelAutomaticRecognitionStart();
            StopRecognitionWithDebugInfo();
            RecognitionToggle.IsChecked = false;
            ApplyInactiveRecognitionButtonAppearance();
            SetConfigurationEnabled(true);
            StartPreviews();
        }

        /// <summary>マイク選択の有効状態を切り替えます。言語と調整項目は実行中も変更できます。</summary>
        /// <param name="enabled">操作を有効にする場合は<c>true</c>。</param>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void SetConfigurationEnabled(bool enabled)
        {
            // Only the microphone combos follow the argument. Languages, sliders and translation
            // buttons are always set enabled, so they can be changed during recognition.
            SourceLanguageSelection.IsEnabled = true;
            MicrophoneASelection.IsEnabled = enabled;
            MicrophoneBSelection.IsEnabled = enabled;
            GainASlider.IsEnabled = true;
            GainBSlider.IsEnabled = true;
            SoftwareGainASlider.IsEnabled = true;
            SoftwareGainBSlider.IsEnabled = true;
            foreach (var button in translationButtons)
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>現在の入力選択を<c>AppSettings</c>へ保存します。</summary>
        /// <param name="microphoneA">面Aのマイクです。</param>
        /// <param name="languageA">話者側の言語です。</param>
        /// <param name="microphoneB">面Bのマイクです。</param>
        /// <param name="languageB">翻訳先の言語です。</param>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private static void SaveSettings(MicrophoneChoice microphoneA, LangEnumes languageA, MicrophoneChoice microphoneB, LangEnumes languageB)
        {
            // Writes the id and name of both sides and the two languages as ints, then persists
            // them. RefreshFromSettings matches them back by id.
            var setting = AppContext.Settings.TransparentConversation;
            setting.MicrophoneAId = microphoneA.Id;
            setting.MicrophoneAName = microphoneA.Name;
            setting.MicrophoneBId = microphoneB.Id;
            setting.MicrophoneBName = microphoneB.Name;
            setting.LanguageA = (int)languageA;
            setting.LanguageB = (int)languageB;
            AppContext.SaveSettings();
        }

        /// <summary>
        /// Interim text goes straight to the caption board, and the last argument flags remarks
        /// from side B.
        /// </summary>
        private void Coordinator_StreamingTextReceived(TransparentConversationStreamingResult result)
        {
            TransparentDisplay?.SendStreamingText(
                result.Text,
                result.Status,
                result.Language,
                result.HasDictionaryHit,
                result.ResultId,
                result.SpeakerSide == ConversationSide.B);
        }

        /// <summary>
        /// Returns false when no display is attached, so the coordinator learns the final text was
        /// not accepted. Otherwise it returns the board's own TrySendFinalText result.
        /// </summary>
        private bool Coordinator_FinalTextReceived(TransparentConversationFinalResult result)
        {
            var display = TransparentDisplay;
            if (display == null)
            {
                return false;
            }

            // The board is told recording started before the final text is sent.
            display.MarkRecordingStarted();
            return display.TrySendFinalText(
                result.Text,
                result.Duration,
                result.Language,
                result.ResultId,
                result.SpeakerSide == ConversationSide.B,
                result.DictionaryResults,
                result.StreamingDisplayId);
        }

        /// <summary>
        /// Levels arrive from the coordinator. Both the side meter and the shared button indicator
        /// are updated through the dispatcher.
        /// </summary>
        private void Coordinator_MicrophoneLevelChanged(ConversationSide side, double dbfs)
        {
            BeginOnUiThread(() =>
            {
                UpdateMeter(side, dbfs);
                UpdateRecognitionMicIndicator(side, dbfs);
            });
        }

        /// <summary>
        /// Puts the controls back into the stopped state, restarts previews and shows the message
        /// text passed in.
        /// </summary>
        private void Coordinator_UsageLimitReached(string message)
        {
            BeginOnUiThread(() =>
            {
                CancelAutomaticRecognitionStart();
                RecognitionToggle.IsChecked = false;
                ApplyInactiveRecognitionButtonAppearance();
                SetConfigurationEnabled(true);
                StartPreviews();
                PopupHelper.ShowMessage(message);
            });
        }

        /// <summary>
        /// Any language change cancels pending debug reports and keyboard submissions, because
        /// those were built for the old pair. The keyboard caption updates even during a refresh,
        /// but saving is skipped then.
        /// </summary>
        private void SourceLanguageSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            debugInfoNotifications.Cancel();
            InvalidateKeyboardInput();
            RefreshKeyboardInputLanguage();
            if (isRefreshing)
            {
                return;
            }

            SaveCurrentSelection();
        }

        /// <summary>
        /// Same cancellation as the source language handler. The caption above the grid changes to
        /// the newly checked button before the selection is saved.
        /// </summary>
        private void TranslationLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            debugInfoNotifications.Cancel();
            InvalidateKeyboardInput();
            RefreshTranslationLanguageCaption();
            if (isRefreshing)
            {
                return;
            }

            SaveCurrentSelection();
        }

        /// <summary>選択されている翻訳先の<c>RadioButton</c>の言語を返却します。</summary>
        /// <returns>翻訳に使用する言語。未選択の場合は<c>null</c>です。</returns>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private LangEnumes? GetSelectedTranslationLanguage() => translationButtons.FirstOrDefault(button => button.IsChecked == true)?.Tag as LangEnumes?;

        /// <summary>Aのマイクを変更したとき、Aのスライダを更新しプレビューも再開します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void MicrophoneASelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // UpdateSelectedMicrophoneMode runs first, because the refreshes below and
            // StartPreviews read the cached flag.
            if (isRefreshing) return;
            UpdateSelectedMicrophoneMode();
            RefreshGain(ConversationSide.A);
            RefreshSoftwareGain(ConversationSide.A);
            // When both sides use one device, the software gain is keyed by the same id, so B's
            // slider must show the value A now shows.
            if (AreSelectedMicrophonesSame())
            {
                RefreshSoftwareGain(ConversationSide.B);
            }
            SaveCurrentSelection();
            // Restarts the previews so the meters follow the newly chosen device.
            StartPreviews();
        }

        /// <summary>Bのマイクを変更したとき、Bのスライダを更新しプレビューも再開します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void MicrophoneBSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isRefreshing) return;
            UpdateSelectedMicrophoneMode();
            RefreshGain(ConversationSide.B);
            RefreshSoftwareGain(ConversationSide.B);
            // Mirrors the side A handler: when the device is shared, A's boost slider follows B's.
            if (AreSelectedMicrophonesSame())
            {
                RefreshSoftwareGain(ConversationSide.A);
            }
            SaveCurrentSelection();
            StartPreviews();
        }

        /// <summary>現在選択中の内容を設定へ保存し、言語更新を送信します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void SaveCurrentSelection()
        {
            // Cancelling here makes the debug operation of any pending start stale. The older
            // language-update callback then abandons its start, and the one queued below takes
            // over.
            debugInfoNotifications.Cancel();
            if (MicrophoneASelection.SelectedItem is not MicrophoneChoice microphoneA
                || MicrophoneBSelection.SelectedItem is not MicrophoneChoice microphoneB
                || SourceLanguageSelection.SelectedItem is not LanguageChoice languageA
                || GetSelectedTranslationLanguage() is not LangEnumes languageB)
            {
                // An incomplete selection saves nothing and queues nothing.
                return;
            }

            SaveSettings(microphoneA, languageA.Language, microphoneB, languageB);
            // A start still waiting for its language update is issued again with the new pair.
            // CompleteLanguageUpdate drops the older callback because its debug operation is no
            // longer current.
            if (RecognitionToggle.IsChecked == true && !coordinator.IsRunning)
            {
                QueueLanguageUpdate(languageA.Language, languageB, () => CompleteRecognitionStart(microphoneA, languageA.Language, microphoneB, languageB), HandleRecognitionStartFailure);
                return;
            }

            // Otherwise the queued update only changes languages, and it is applied when it
            // completes.
            QueueLanguageUpdate(languageA.Language, languageB);
        }

        /// <summary>2言語を共通の言語更新キューへ渡し、送信と待機の順序は<c>UserLanguageUpdateQueue</c>に引き渡します。</summary>
        /// <returns>キューへ渡せた場合は<c>true</c>です。</returns>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private bool QueueLanguageUpdate(LangEnumes languageA, LangEnumes languageB, Action onSuccess = null, Action<string> onFailure = null)
        {
            // Returns false without queuing when there is no API context or the app has left
            // reception mode; StartRecognition turns that into a failure.
            if (mainWindow.ApiContext == null || !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception))
            {
                return false;
            }

            // The user is captured so that a response arriving after a user switch is ignored.
            var ownerUser = AppContext.User;
            var debugOperation = BeginDebugInfoUpdate();
            if (onSuccess != null) pendingRecognitionStart = onSuccess;
            var requestA = languageA.GetSocketLang();
            // When speaker and visitor languages are equal, non is sent as the translation code
            // instead of repeating the language.
            var requestB = languageA == languageB ? "non" : languageB.GetSocketLang();
            // The response callback is marshalled with BeginOnUiThread, and disposal, user and
            // mode are checked again there before anything is applied.
            UserLanguageUpdateQueue.Enqueue(mainWindow.ApiContext, AppContext.User.UserCode, requestA, requestB, response =>
            {
                BeginOnUiThread(() =>
                {
                    if (disposed || ownerUser != AppContext.User || !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception))
                    {
                        return;
                    }

                    CompleteLanguageUpdate(response, languageA, languageB, onSuccess, onFailure, debugOperation);
                });
            });
            return true;
        }

        /// <summary>
        /// Applies a finished language update through three gates. A stale start, a non-OK status,
        /// or a selection that no longer matches the request each stops it before anything is
        /// applied.
        /// </summary>
        private void CompleteLanguageUpdate(Result<UpdateUserLanguage> response, LangEnumes languageA, LangEnumes languageB, Action onSuccess, Action<string> onFailure, ReceptionDebugInfoNotifications.Operation debugOperation)
        {
            var requestA = languageA.GetSocketLang();
            var requestB = languageA == languageB ? "non" : languageB.GetSocketLang();
            // Only the start path checks staleness. A plain language update still applies if its
            // status and selection checks pass.
            if (onSuccess != null && !debugOperation.IsCurrent)
            {
                // A start that no newer start replaced is handed to the failure path.
                if (ReferenceEquals(onSuccess, pendingRecognitionStart) && RecognitionToggle.IsChecked == true)
                {
                    onFailure?.Invoke("開始待ちの操作が無効になりました。");
                }
                return;
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                ClsLog.Error($"TransparentConversation[language-update-failed] status={response.StatusCode} message={response.Message}");
                // Only the start path passes onFailure, so a failed plain update is just logged.
                onFailure?.Invoke(response.Message);
                return;
            }

            // If staff changed either language after the request was queued, this response is
            // discarded; that newer change queued its own update.
            if (SourceLanguageSelection.SelectedItem is not LanguageChoice selectedA
                || GetSelectedTranslationLanguage() is not LangEnumes selectedB
                || selectedA.Language != languageA
                || selectedB != languageB)
            {
                return;
            }

            try
            {
                var panelUpdated = TransparentDisplay?.UpdateLanguages(languageA, languageB) == true;
                ClsLog.Info($"TransparentConversation[language-applied] source={requestA} " +
                    $"translation={requestB} panelUpdated={panelUpdated}");
                if (onSuccess != null)
                {
                    // The running state before onSuccess shows whether this call actually started
                    // the coordinator. Only then is the debug context captured and the start
                    // reported.
                    var wasRunning = coordinator.IsRunning;
                    onSuccess();
                    if (!wasRunning && coordinator.IsRunning)
                    {
                        // requireVisible is false, so the report at stop still goes out if the
                        // screen has been hidden in the meantime.
                        recognitionDebugContext = CaptureDebugInfoContext(requireVisible: false);
                        SendReceptionDebugInfo(debugOperation);
                    }
                    return;
                }

                // For an ordinary change the coordinator is given the new pair directly, whether
                // or not it is running, and a debug report follows.
                coordinator.UpdateLanguages(languageA, languageB);
                SendReceptionDebugInfo(debugOperation);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }
        /// <summary>Aのスライダを変更したとき、Aのパーセンテージを更新しAのマイクボリュームを更新します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void GainASlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label updates even during a refresh; only the endpoint write and the mirroring
            // are skipped. A slider value of 75 writes 0.75 as the endpoint scalar.
            GainAText.Text = $"{(int)e.NewValue}%";
            if (isRefreshing) return;
            SetEndpointGain(ConversationSide.A, e.NewValue);
            SynchronizeGainForSameMicrophone(ConversationSide.A, e.NewValue);
        }

        /// <summary>Bのスライダを変更したとき、Bのパーセンテージを更新しBのマイクボリュームを更新します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void GainBSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            GainBText.Text = $"{(int)e.NewValue}%";
            if (isRefreshing) return;
            SetEndpointGain(ConversationSide.B, e.NewValue);
            SynchronizeGainForSameMicrophone(ConversationSide.B, e.NewValue);
        }

        /// <summary>Aのアプリ内マイク強調を変更します。</summary>
        private void SoftwareGainASlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider holds a percentage from 0 to 500, and dividing by 100 gives the
            // multiplier, so 250 stores 2.5 and shows 2.5倍.
            SoftwareGainAText.Text = FormatSoftwareGain(e.NewValue);
            if (!isRefreshing)
            {
                SetSoftwareGain(ConversationSide.A, e.NewValue / 100d);
                SynchronizeSoftwareGainForSameMicrophone(ConversationSide.A, e.NewValue);
            }
        }

        /// <summary>Bのアプリ内マイク強調を変更します。</summary>
        private void SoftwareGainBSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SoftwareGainBText.Text = FormatSoftwareGain(e.NewValue);
            if (!isRefreshing)
            {
                SetSoftwareGain(ConversationSide.B, e.NewValue / 100d);
                SynchronizeSoftwareGainForSameMicrophone(ConversationSide.B, e.NewValue);
            }
        }

        /// <summary>二面が同じマイクを使う場合に、変更していない面のスライダを更新します。</summary>
        /// <param name="changedSide">変更した一方です。</param>
        /// <param name="value">両方に設定するマイク入力音量です。</param>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void SynchronizeGainForSameMicrophone(ConversationSide changedSide, double value)
        {
            // Returns at once unless both sides share a device. Endpoint volume belongs to the
            // device, so the other slider only needs to show the same value.
            if (!AreSelectedMicrophonesSame()) return;

            // The guard stops the mirrored slider's ValueChanged from writing the endpoint again
            // or mirroring back to this side.
            isRefreshing = true;
            try
            {
                if (changedSide == ConversationSide.A)
                {
                    GainBSlider.Value = value;
                    GainBText.Text = $"{(int)value}%";
                }
                else
                {
                    GainASlider.Value = value;
                    GainAText.Text = $"{(int)value}%";
                }
            }
            finally
            {
                isRefreshing = false;
            }
        }

        /// <summary>片方の面でアプリ内マイク強調を設定した場合に、同じマイクの設定を反対側の面へ反映します。</summary>
        /// <param name="changedSide">設定を変更した一方です。</param>
        /// <param name="percent">両方に設定するアプリ内マイク強調の百分率です。</param>
        private void SynchronizeSoftwareGainForSameMicrophone(ConversationSide changedSide, double percent)
        {
            // SetSoftwareGain has already written the shared per-device value, so only the other
            // slider's display needs to follow.
            if (!AreSelectedMicrophonesSame())
            {
                return;
            }

            isRefreshing = true;
            try
            {
                if (changedSide == ConversationSide.A)
                {
                    SoftwareGainBSlider.Value = percent;
                    SoftwareGainBText.Text = FormatSoftwareGain(percent);
                }
                else
                {
                    SoftwareGainASlider.Value = percent;
                    SoftwareGainAText.Text = FormatSoftwareGain(percent);
                }
            }
            finally
            {
                isRefreshing = false;
            }
        }

        /// <summary>音声端点からマイク入力音量を内部値(0-100)に変換し、スライダーへ設定します。</summary>
        /// <param name="side">更新する面です。</param>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void RefreshGain(ConversationSide side)
        {
            // Opens a fresh enumerator for each call and disposes it along with the endpoint. The
            // endpoint scalar of 0 to 1 becomes the slider's 0 to 100; for example, 0.42 reads as
            // 42%.
            var device = side == ConversationSide.A
                ? MicrophoneASelection.SelectedItem as MicrophoneChoice
                : MicrophoneBSelection.SelectedItem as MicrophoneChoice;
            if (device == null) return;

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var endpoint = enumerator.GetDevice(device.Id);
                var volume = endpoint.AudioEndpointVolume.MasterVolumeLevelScalar * 100d;
                if (side == ConversationSide.A)
                {
                    GainASlider.Value = volume;
                    GainAText.Text = $"{(int)volume}%";
                }
                else
                {
                    GainBSlider.Value = volume;
                    GainBText.Text = $"{(int)volume}%";
                }
            }
            catch (Exception ex)
            {
                // A failed read is logged as a warning, and the slider keeps its previous value.
                ClsLog.Warn($"TransparentConversation[gain-read][{side}] {ex.Message}");
            }
        }

        /// <summary>マイクが持つ全体システム側のマイク入力音量を設定します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void SetEndpointGain(ConversationSide side, double value)
        {
            var device = side == ConversationSide.A
                ? MicrophoneASelection.SelectedItem as MicrophoneChoice
                : MicrophoneBSelection.SelectedItem as MicrophoneChoice;
            if (device == null) return;

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var endpoint = enumerator.GetDevice(device.Id);
                // The slider percentage is scaled back to 0 to 1; for example, 60 becomes 0.6f.
                endpoint.AudioEndpointVolume.MasterVolumeLevelScalar = (float)(value / 100d);
            }
            catch (Exception ex)
            {
                ClsLog.Warn($"TransparentConversation[gain-write][{side}] {ex.Message}");
            }
        }
        /// <summary>選択中のマイクに保存されたアプリ内マイク強調をスライダーへ反映します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void RefreshSoftwareGain(ConversationSide side)
        {
            var device = GetSelectedMicrophone(side);
            if (device == null)
            {
                return;
            }

            // The stored multiplier is shown as a percentage; for example, 1.5 becomes 150 and
            // reads 1.5倍.
            var percent = GetSoftwareGain(device) * 100d;
            // The previous guard value is restored rather than cleared, so a call made inside
            // RefreshFromSettings leaves that method's guard in place.
            var wasRefreshing = isRefreshing;
            isRefreshing = true;
            try
            {
                if (side == ConversationSide.A)
                {
                    SoftwareGainASlider.Value = percent;
                    SoftwareGainAText.Text = FormatSoftwareGain(percent);
                }
                else
                {
                    SoftwareGainBSlider.Value = percent;
                    SoftwareGainBText.Text = FormatSoftwareGain(percent);
                }
            }
            finally
            {
                isRefreshing = wasRefreshing;
            }
        }

        /// <summary>選択中のマイクに保存するアプリ内マイク強調を更新し、実行中の認識へ反映します。</summary>
        private void SetSoftwareGain(ConversationSide side, double gain)
        {
            var device = GetSelectedMicrophone(side);
            if (device == null)
            {
                return;
            }

            var setting = AppContext.Settings.TransparentConversation;
            // Saved per device id, so a microphone keeps its boost whichever side it is chosen on.
            setting.SetMicrophoneSoftwareGain(device.Id, gain);
            AppContext.SaveSettings();
            // The coordinator gets the value read back from settings, so recognition uses whatever
            // the setting actually stored.
            coordinator.UpdateMicrophoneSoftwareGain(side, setting.GetMicrophoneSoftwareGain(device.Id));
        }

        /// <summary>
        /// With no microphone the boost is 3; otherwise it is the value stored for that device id.
        /// </summary>
        private static double GetSoftwareGain(MicrophoneChoice microphone)
        {
            return microphone == null
                ? 3d
                : AppContext.Settings.TransparentConversation.GetMicrophoneSoftwareGain(microphone.Id);
        }

        private MicrophoneChoice GetSelectedMicrophone(ConversationSide side)
        {
            return side == ConversationSide.A
                ? MicrophoneASelection.SelectedItem as MicrophoneChoice
                : MicrophoneBSelection.SelectedItem as MicrophoneChoice;
        }
        /// <summary>マイクプレビューを初期化し、選択されているマイクで音を取得します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void StartPreviews()
        {
            // Previews never run alongside recognition or outside reception mode.
            if (coordinator.IsRunning || disposed || !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception))
            {
                return;
            }

            RestartPreview(ConversationSide.A);
            // A shared device is opened only once: A's preview drives both meters and B's preview
            // is stopped.
            if (AreSelectedMicrophonesSame())
            {
                StopPreview(ConversationSide.B);
                return;
            }

            RestartPreview(ConversationSide.B);
        }

        /// <summary>指定側のマイクプレビューを再初期化して選択中マイクで音量表示を開始します。</summary>
        private void RestartPreview(ConversationSide side)
        {
            if (coordinator.IsRunning || disposed || !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception))
            {
                return;
            }

            // Any existing capture on this side is released first, which also empties its meter.
            StopPreview(side);
            var device = side == ConversationSide.A
                ? MicrophoneASelection.SelectedItem as MicrophoneChoice
                : MicrophoneBSelection.SelectedItem as MicrophoneChoice;
            if (device == null) return;

            WaveInEvent waveIn = null;
            try
            {
                // The WASAPI id and name are resolved to the wave-in device number that
                // WaveInEvent needs.
                var resolution = AudioDeviceResolver.ResolveCaptureDevice(device.Id, device.Name);
                waveIn = new WaveInEvent
                {
                    DeviceNumber = resolution.DeviceNumber
                };
                // The handler depends on the side, and ReleasePreview removes the matching one.
                waveIn.DataAvailable += side == ConversationSide.A ? PreviewA_DataAvailable : PreviewB_DataAvailable;
                waveIn.RecordingStopped += Preview_RecordingStopped;
                waveIn.StartRecording();
                if (side == ConversationSide.A) previewA = waveIn;
                else previewB = waveIn;
                // Clearing the local after the field takes ownership means the finally block
                // releases the capture only when setup failed.
                waveIn = null;
            }
            catch (Exception ex)
            {
                ClsLog.Warn($"TransparentConversation[preview-start][{side}] {ex.Message}");
            }
            finally
            {
                if (waveIn != null) ReleasePreview(waveIn, side);
            }
        }

        /// <summary>Aの録音開始前プレビューで入力音量を更新します。</summary>
        private void PreviewA_DataAvailable(object sender, WaveInEventArgs e)
        {
            // When both sides share this device, the same raw peak also feeds B's meter, and B's
            // displayed level uses B's own stored boost.
            var dbfs = CalculatePeakDbfs(e);
            UpdatePreviewMeter(ConversationSide.A, dbfs);
            if (AreSelectedMicrophonesSame())
            {
                UpdatePreviewMeter(ConversationSide.B, dbfs);
            }
        }

        /// <summary>Bの録音開始前プレビューで入力音量を更新します。</summary>
        private void PreviewB_DataAvailable(object sender, WaveInEventArgs e)
        {
            UpdatePreviewMeter(ConversationSide.B, CalculatePeakDbfs(e));
        }

        /// <summary>録音開始前プレビューが停止した理由を記録します。</summary>
        private void Preview_RecordingStopped(object sender, StoppedEventArgs e)
        {
            // Only stops caused by an error are logged; a normal stop carries no exception.
            if (e.Exception != null) ClsLog.Warn($"TransparentConversation[preview-stopped] {e.Exception.Message}");
        }

        /// <summary>プレビュー波形からピークdBFSを求めてUIスレッドの更新へ渡します。</summary>
        private void UpdatePreviewMeter(ConversationSide side, WaveInEventArgs e)
        {
            UpdatePreviewMeter(side, CalculatePeakDbfs(e));
        }

        /// <summary>選択中のマイクに保存されているゲイン値に基づいて、プレビュー表示を更新します。</summary>
        private void UpdatePreviewMeter(ConversationSide side, double dbfs)
        {
            // The boost is looked up on the UI thread at display time, so a slider change shows on
            // the next buffer. A raw -20 dBFS with boost 2 shows about -14 dBFS.
            BeginOnUiThread(() =>
            {
                var gain = GetSoftwareGain(GetSelectedMicrophone(side));
                var displayedLevel = ApplySoftwareGainToDbfs(dbfs, gain);
                UpdateMeter(side, displayedLevel);
            });
        }
        /// <summary>破棄済みのコントロールでUI操作が実行されないようにして、Dispatcher上で処理を実行します。</summary>
        /// <param name="action">UIスレッド上で実行する処理です。</param>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void BeginOnUiThread(Action action)
        {
            // Disposal and dispatcher shutdown are checked before queuing, and disposal is checked
            // again when the action runs, since Dispose can happen in between.
            if (disposed || action == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!disposed)
                    {
                        action();
                    }
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }
        /// <summary>PCM16波形を走査し、-32768から32767の絶対ピーク振幅を-infinityから0dBFSへ換算します。</summary>
        /// <returns>ピークのdBFS値、または無音を表す<c>double.NegativeInfinity</c>です。</returns>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private static double CalculatePeakDbfs(WaveInEventArgs e)
        {
            // Fewer than two bytes hold no complete sample, so the result is silence.
            if (e?.Buffer == null || e.BytesRecorded < 2)
            {
                return double.NegativeInfinity;
            }

            var peak = 0;
            // Reads 16-bit samples two bytes at a time and skips an odd trailing byte. Casting to
            // int before Math.Abs keeps -32768 from overflowing.
            for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
            {
                peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(e.Buffer, i)));
            }

            // A peak of 16384 gives 20·log10(0.5) ≈ -6.0 dBFS, a full-scale 32768 gives 0, and an
            // all-zero buffer gives negative infinity.
            return peak > 0 ? 20 * Math.Log10(peak / 32768d) : double.NegativeInfinity;
        }

        private static double ApplySoftwareGainToDbfs(double dbfs, double gain)
        {
            // Silence or a gain of zero or less stays at negative infinity, because the logarithm
            // is undefined there.
            if (double.IsNegativeInfinity(dbfs) || gain <= 0)
            {
                return double.NegativeInfinity;
            }

            // The gain in decibels is added and the result capped at 0 dBFS. Gain 3 adds about 9.5
            // dB, so -30 becomes about -20.5, while -5 is capped at 0.
            return Math.Min(0, dbfs + 20 * Math.Log10(gain));
        }

        private static string FormatSoftwareGain(double percent)
        {
            // Converts a percentage to a multiplier with one decimal; for example, 150 becomes
            // 1.5倍.
            return $"{percent / 100d:F1}倍";
        }

        /// <summary>dBFS値を面A/面Bの入力音声メーターへ表示します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void UpdateMeter(ConversationSide side, double dbfs)
        {
            var container = side == ConversationSide.A ? MeterAContainer : MeterBContainer;
            var fill = side == ConversationSide.A ? MeterAFill : MeterBFill;
            // Before layout ActualWidth is 0, so a 300 px track is assumed.
            var trackWidth = container.ActualWidth > 0 ? container.ActualWidth : 300;
            // Silence and values below -60 draw an empty bar. For example, -30 dBFS gives ratio
            // 0.5, which fills half the track in the recommended colour.
            var clampedDbfs = double.IsNegativeInfinity(dbfs) ? MicPreviewMinDbfs : Math.Clamp(dbfs, MicPreviewMinDbfs, MicPreviewMaxDbfs);
            var displayRatio = (clampedDbfs - MicPreviewMinDbfs) / (MicPreviewMaxDbfs - MicPreviewMinDbfs);
            fill.Width = trackWidth * displayRatio;
            // Below -30 is low, -30 to -10 inclusive is recommended, and above -10 is high.
            fill.Background = clampedDbfs < MicPreviewRecommendedMinDbfs
                ? MicPreviewLowBrush
                : clampedDbfs <= MicPreviewRecommendedMaxDbfs
                    ? MicPreviewRecommendedBrush
                    : MicPreviewHighBrush;
        }
        /// <summary>認識中の入力音量に応じて、認識ボタンのマイク表示の大きさと色を更新します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void UpdateRecognitionMicIndicator(ConversationSide side, double dbfs)
        {
            // Levels that arrive after the toggle was unchecked only reset the indicator.
            if (RecognitionToggle.IsChecked != true)
            {
                ResetRecognitionMicIndicator();
                return;
            }

            if (side == ConversationSide.A)
            {
                latestRecognitionLevelA = dbfs;
            }
            else
            {
                latestRecognitionLevelB = dbfs;
            }
            // The louder side drives the indicator; a silent side's negative infinity never wins
            // over a real level.
            var mixedDbfs = Math.Max(latestRecognitionLevelA, latestRecognitionLevelB);
            var clampedDbfs = double.IsNegativeInfinity(mixedDbfs) ? MicPreviewMinDbfs : Math.Clamp(mixedDbfs, MicPreviewMinDbfs, MicPreviewMaxDbfs);
            var volumeRatio = (clampedDbfs - MicPreviewMinDbfs) / (MicPreviewMaxDbfs - MicPreviewMinDbfs);
            // The scale runs from 0.52 at -60 dBFS or below to 1.0 at 0 dBFS; -30 dBFS gives 0.52
            // + 0.48 × 0.5 = 0.76.
            var scale = 0.52 + (0.48 * volumeRatio);
            RecognitionMicTransform.ScaleX = scale;
            RecognitionMicTransform.ScaleY = scale;
            // At or above the recommended minimum the ellipse takes the toggle's current
            // background; otherwise it is gray.
            RecognitionMicVolumeEllipse.Fill = clampedDbfs >= MicPreviewRecommendedMinDbfs
                ? RecognitionToggle.Background
                : Brushes.Gray;
        }

        /// <summary>
        /// Restores the resting scale of 0.52 set in the XAML and clears both remembered levels, so
        /// the next session starts from silence.
        /// </summary>
        private void ResetRecognitionMicIndicator()
        {
            latestRecognitionLevelA = double.NegativeInfinity;
            latestRecognitionLevelB = double.NegativeInfinity;
            RecognitionMicTransform.ScaleX = 0.52;
            RecognitionMicTransform.ScaleY = 0.52;
            RecognitionMicVolumeEllipse.Fill = Brushes.Gray;
        }

        /// <summary>すべてのマイク入力プレビューを停止します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private void StopPreviews()
        {
            StopPreview(ConversationSide.A);
            StopPreview(ConversationSide.B);
        }

        /// <summary>指定側の録音開始前プレビューだけを停止します。</summary>
        private void StopPreview(ConversationSide side)
        {
            // The field is cleared first, so the side counts as stopped even if the release fails.
            // The meter is then reset to empty.
            var waveIn = side == ConversationSide.A ? previewA : previewB;
            if (side == ConversationSide.A) previewA = null;
            else previewB = null;
            if (waveIn == null) return;

            ReleasePreview(waveIn, side);
            UpdateMeter(side, double.NegativeInfinity);
        }

        /// <summary>プレビューのイベント登録を解除して録音を停止し、破棄します。</summary>
        private void ReleasePreview(WaveInEvent waveIn, ConversationSide side)
        {
            // Handlers are removed before stopping so no more buffers reach the meters. Dispose
            // runs even when StopRecording throws.
            try
            {
                waveIn.DataAvailable -= side == ConversationSide.A ? PreviewA_DataAvailable : PreviewB_DataAvailable;
                waveIn.RecordingStopped -= Preview_RecordingStopped;
                waveIn.StopRecording();
            }
            catch (Exception ex)
            {
                ClsLog.Warn($"TransparentConversation[preview-stop][{side}] {ex.Message}");
            }
            finally
            {
                try { waveIn.Dispose(); }
                catch (Exception ex) { ClsLog.Warn($"TransparentConversation[preview-dispose][{side}] {ex.Message}"); }
            }
        }

        /// <summary>面Aと面Bが同じ音声デバイスを共有しているかを実行時更新値から判定します。</summary>
        private bool AreSelectedMicrophonesSame()
        {
            return selectedMicrophonesAreSame;
        }

        /// <summary>面Aと面Bが同じマイクを選んでいるかを更新します。</summary>
        private void UpdateSelectedMicrophoneMode()
        {
            // Device ids are compared case-insensitively, and a missing selection on either side
            // counts as different.
            selectedMicrophonesAreSame = MicrophoneASelection.SelectedItem is MicrophoneChoice a
                && MicrophoneBSelection.SelectedItem is MicrophoneChoice b
                && string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>認識ボタンを停止中の外観に戻します。</summary>
        private void ApplyInactiveRecognitionButtonAppearance()
        {
            // The stopped colour matches the toggle's initial #707070 background in the XAML.
            RecognitionToggle.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(112, 112, 112));
            RecognitionToggle.ToolTip = "音声認識を開始";
            ResetRecognitionMicIndicator();
        }

        /// <summary>表示する言語の名前を取得します。</summary>
        /// <param name="language">値を取得する<c>ZalreLia.Enumes.LangEnumes</c>の言語です。</param>
        /// <returns>表示名として返す<c>System.String</c>です。</returns>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private static string GetDisplayName(LangEnumes language)
        {
            // The resource key is the socket code with its first letter upper-cased, so a code ab
            // looks up Ab. An empty code or a missing resource falls back to GetLangName.
            var key = language.GetSocketLang();
            if (!string.IsNullOrWhiteSpace(key))
            {
                var resourceKey = char.ToUpperInvariant(key[0]) + key.Substring(1);
                var translation = ZalreLia.Properties.Resources.ResourceManager.GetString(resourceKey);
                if (!string.IsNullOrWhiteSpace(translation))
                {
                    return translation;
                }
            }

            return language.GetLangName();
        }

        /// <summary>イベント登録を解除し、認識とプレビューを停止してリソースを解放します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        public void Dispose()
        {
            // Coordinator callbacks are detached first so no result reaches the UI during
            // teardown. Recognition stops before disposed is set, because the captured debug
            // context requires !disposed, and the other order would suppress the final debug
            // report.
            if (disposed) return;
            coordinator.StreamingTextReceived -= Coordinator_StreamingTextReceived;
            coordinator.FinalTextAcceptedHandler = null;
            coordinator.MicrophoneLevelChanged -= Coordinator_MicrophoneLevelChanged;
            coordinator.UploadedAudioReceived -= AudioRemarkLinkStore.RecordUpload;
            coordinator.UsageLimitReached -= Coordinator_UsageLimitReached;
            StopRecognitionWithDebugInfo();
            // From here on, BeginOnUiThread and the public entry points drop their work.
            disposed = true;
            debugInfoNotifications.Cancel();
            DisposeKeywordDisplay();
            DisposeReceptionLayout();
            DisposeKeyboardInput();
            DisposeAutomaticRecognitionStartTimer();
            // StartPreviews returns once disposed is set, so previews stopped here stay stopped.
            StopPreviews();
            coordinator.Dispose();
        }

        /// <summary>
        /// Begins a debug operation bound to the current user, display and meeting.
        /// </summary>
        private Features.TransparentConversation.Presentation.ReceptionDebugInfoNotifications.Operation BeginDebugInfoUpdate(bool requireVisible = true)
        {
            return debugInfoNotifications.Begin(CaptureDebugInfoContext(requireVisible));
        }

        private Func<bool> CaptureDebugInfoContext(bool requireVisible)
        {
            var user = AppContext.User;
            var userCode = user?.UserCode;
            var display = TransparentDisplay;
            var meetingId = display?.MeetingId;
            // The predicate compares current state with the snapshot, so any change of user, user
            // code, display or meeting since capture makes it false. With requireVisible it also
            // needs the control to be visible.
            return () => !disposed
                && (!requireVisible || IsVisible)
                && user != null
                && AppContext.User == user
                && AppContext.User.UserCode == userCode
                && display != null
                && TransparentDisplay == display
                && display.MeetingId == meetingId;
        }

        private void SendReceptionDebugInfo(Features.TransparentConversation.Presentation.ReceptionDebugInfoNotifications.Operation operation)
        {
            try
            {
                // The builder is handed to the operation, which decides whether it still runs.
                // Inside, a stopped connection or an incomplete selection skips the report.
                operation.TrySend(() =>
                {
                    if (TransparentDisplay?.IsWebSocketRunning != true)
                    {
                        return;
                    }

                    if (MicrophoneASelection.SelectedItem is not MicrophoneChoice microphoneA
                        || MicrophoneBSelection.SelectedItem is not MicrophoneChoice microphoneB
                        || SourceLanguageSelection.SelectedItem is not LanguageChoice source
                        || GetSelectedTranslationLanguage() is not LangEnumes translation)
                    {
                        return;
                    }

                    // The recording setting is built from side A's device, both languages, and
                    // whether the two sides share one device.
                    var setting = TransparentConversationCoordinator.CreateRecordingSetting(
                        AppContext.Settings.RecordingSetting,
                        microphoneA.Id,
                        microphoneA.Name,
                        source.Language,
                        translation,
                        string.Equals(microphoneA.Id, microphoneB.Id, StringComparison.OrdinalIgnoreCase));
                    var (calling, fighting) = coordinator.GetDebugRemainingTime();
                    // The second argument is true when the coordinator is not running, so the
                    // report sent at stop reflects the stopped state.
                    TransparentDisplay.SendDebugInfo(setting, !coordinator.IsRunning, calling, fighting);
                });
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        private void StopRecognitionWithDebugInfo()
        {
            // Pending reports are cancelled before stopping so an older report cannot arrive after
            // this one.
            debugInfoNotifications.Cancel();
            var wasRunning = coordinator.IsRunning;
            coordinator.Stop();
            // A stop report goes out only when a session was actually running and the context
            // captured at its start still holds.
            if (wasRunning && (recognitionDebugContext?.Invoke() ?? false))
            {
                SendReceptionDebugInfo(BeginDebugInfoUpdate(requireVisible: false));
            }
            // Cleared in every case, so a later stop without a new start sends nothing.
            recognitionDebugContext = null;
        }

        private void InitializeKeyboardInput()
        {
            // Submissions from the input control are routed through SubmitKeyboardInputAsync.
            KeyboardInput.SubmitHandler = SubmitKeyboardInputAsync;
            IsVisibleChanged += KeyboardInputVisibilityChanged;
            RefreshKeyboardInputLanguage();
        }

        private void InvalidateKeyboardInput()
        {
            keyboardSubmission.Cancel();
            // Cancels the submission in flight and the control's pending input; the draft text
            // stays editable.
            KeyboardInput.CancelPending();
        }

        private void KeyboardInputVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding the screen cancels pending debug reports and keyboard submissions.
            if (!IsVisible)
            {
                debugInfoNotifications.Cancel();
                InvalidateKeyboardInput();
            }
        }

        private void RefreshKeyboardInputLanguage()
        {
            // The input control is labelled with the speaker's language, or 担当者側 when none is
            // selected.
            KeyboardInput.SetLanguage(SourceLanguageSelection.SelectedItem is LanguageChoice source
                ? GetDisplayName(source.Language)
                : "担当者側");
        }

        private void RefreshKeyboardInputAvailability()
        {
            // Available only while not disposed, with the network up and no power suspension
            // active.
            KeyboardInput.SetAvailable(!disposed && keyboardNetworkAvailable && !keyboardPowerSuspended);
        }

        private async System.Threading.Tasks.Task<KeyboardSubmissionResult>
            SubmitKeyboardInputAsync(string text)
        {
            // Display, user and API context are captured before any await so the send can be
            // checked against them later.
            var display = TransparentDisplay;
            var user = AppContext.User;
            var context = mainWindow.ApiContext;
            // Returns Unavailable without sending when any precondition fails, and
            // LanguageUpdateFailed when either language is missing.
            if (disposed || !IsVisible || !keyboardNetworkAvailable || keyboardPowerSuspended
                || user == null || context == null)
            {
                return KeyboardSubmissionResult.Unavailable;
            }

            if (SourceLanguageSelection.SelectedItem is not LanguageChoice source
                || GetSelectedTranslationLanguage() is not LangEnumes translation)
            {
                return KeyboardSubmissionResult.LanguageUpdateFailed;
            }
            var userCode = user.UserCode;

            // SendAsync gets a language-update step and a validity check. The step queues the same
            // language pair that recognition uses and waits at most 30 seconds. The check fails if
            // visibility, network, power state, user, API context, display or either language
            // changed since the call began.
            return await keyboardSubmission.SendAsync(
                text,
                source.Language,
                translation,
                display,
                async token =>
                {
                    var response = await UserLanguageUpdateQueue.EnqueueAsync(
                            context,
                            userCode,
                            source.Language.GetSocketLang(),
                            source.Language == translation ? "non" : translation.GetSocketLang(),
                            token)
                        .WaitAsync(TimeSpan.FromSeconds(30), token);
                    // A null response or any status other than OK counts as failure.
                    return response?.StatusCode == HttpStatusCode.OK;
                },
                () => !disposed
                    && IsVisible
                    && keyboardNetworkAvailable
                    && !keyboardPowerSuspended
                    && AppContext.User == user
                    && AppContext.User.UserCode == userCode
                    && mainWindow.ApiContext == context
                    && TransparentDisplay == display
                    && SourceLanguageSelection.SelectedItem is LanguageChoice selectedSource
                    && selectedSource.Language == source.Language
                    && GetSelectedTranslationLanguage() == translation);
        }

        private void DisposeKeyboardInput()
        {
            // Detaches the visibility and submit handlers and cancels pending input, as
            // InvalidateKeyboardInput does.
            IsVisibleChanged -= KeyboardInputVisibilityChanged;
            keyboardSubmission.Dispose();
            KeyboardInput.SubmitHandler = null;
            KeyboardInput.CancelPending();
        }

        private void ConnectKeywordDisplay(object sender, EventArgs e)
        {
            // Unsubscribes from the previous display before switching, so a replaced display no
            // longer changes the button.
            if (keywordDisplay != null)
            {
                keywordDisplay.KeywordMediaChanged -= KeywordDisplayChanged;
            }
            keywordDisplay = mainWindow?.TransparentConversationDisplay;
            if (keywordDisplay != null)
            {
                keywordDisplay.KeywordMediaChanged += KeywordDisplayChanged;
            }
            // Called directly so the button reflects the new display at once.
            KeywordDisplayChanged(this, EventArgs.Empty);
        }

        private void KeywordDisplayChanged(object sender, EventArgs e)
        {
            // The clear-media button shows only while the current display reports keyword media.
            ClearMediaButton.Visibility = keywordDisplay?.HasKeywordMedia == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void ClearMediaButton_Click(object sender, RoutedEventArgs e)
        {
            keywordDisplay?.ClearKeywordMedia();
        }

        private void DisposeKeywordDisplay()
        {
            // Detaches from both the main window and the display, so neither keeps raising
            // handlers on a disposed control.
            if (mainWindow != null)
            {
                mainWindow.TransparentConversationDisplayChanged -= ConnectKeywordDisplay;
            }
            if (keywordDisplay != null)
            {
                keywordDisplay.KeywordMediaChanged -= KeywordDisplayChanged;
            }
            keywordDisplay = null;
        }

        private void InitializeReceptionLayout()
        {
            // Custom placement lets PlaceMicrophoneSettings put the popup beside the settings
            // button, inside this control's bounds.
            MicrophoneSettingsPopup.CustomPopupPlacementCallback = PlaceMicrophoneSettings;
            IsVisibleChanged += ReceptionLayout_IsVisibleChanged;
            Unloaded += ReceptionLayout_Unloaded;
        }

        private CustomPopupPlacement[] PlaceMicrophoneSettings(Size popupSize, Size targetSize, Point offset)
        {
            // Works in this control's coordinates. The popup goes 6 px to the right of the button
            // and is centred vertically on it, with both axes clamped to an 8 px margin. A button
            // at x 12 and 220 wide gives left 238, unless that passes ActualWidth minus the popup
            // width minus 8.
            var buttonPosition = MicrophoneSettingsButton
                .TransformToAncestor(this)
                .Transform(new Point());
            // Math.Max keeps the upper bound at least 8, so Clamp does not throw when the popup is
            // wider or taller than the control.
            var left = Math.Clamp(
                buttonPosition.X + targetSize.Width + 6,
                8,
                Math.Max(8, ActualWidth - popupSize.Width - 8));
            var top = Math.Clamp(
                buttonPosition.Y + ((targetSize.Height - popupSize.Height) / 2),
                8,
                Math.Max(8, ActualHeight - popupSize.Height - 8));
            // The result is turned back into an offset from the button, which custom placement
            // expects, and PopupPrimaryAxis.None stops WPF from flipping it.
            return [new CustomPopupPlacement(
                new Point(left - buttonPosition.X, top - buttonPosition.Y),
                PopupPrimaryAxis.None)];
        }

        private void StaffPanelToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Collapsing the staff panel hides the settings button, so the popup anchored to it is
            // closed.
            if (MicrophoneSettingsPopup != null)
            {
                MicrophoneSettingsPopup.IsOpen = false;
            }
        }

        private void CloseMicrophoneSettings_Click(object sender, RoutedEventArgs e)
        {
            // IsOpen is bound two-way to the button's IsChecked, so closing also unchecks the
            // button, and focus returns to it.
            MicrophoneSettingsPopup.IsOpen = false;
            MicrophoneSettingsButton.Focus();
        }

        private void MicrophoneSettings_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes the popup only when no microphone drop-down is open, so the first
            // Escape closes an open list instead.
            if (e.Key == System.Windows.Input.Key.Escape
                && !MicrophoneASelection.IsDropDownOpen
                && !MicrophoneBSelection.IsDropDownOpen)
            {
                CloseMicrophoneSettings_Click(sender, e);
                e.Handled = true;
            }
        }

        private void ReceptionLayout_IsVisibleChanged(
            object sender,
            DependencyPropertyChangedEventArgs e)
        {
            // A hidden screen closes the popup as well, so it is not left floating over another
            // view.
            if (!IsVisible)
            {
                MicrophoneSettingsPopup.IsOpen = false;
            }
        }

        private void ReceptionLayout_Unloaded(object sender, RoutedEventArgs e)
        {
            MicrophoneSettingsPopup.IsOpen = false;
        }

        private void RefreshTranslationLanguageCaption()
        {
            SelectedTranslationText.Text = GetSelectedTranslationLanguage() is LangEnumes language
                ? GetDisplayName(language)
                : string.Empty;
        }

        private void TranslationLanguagePanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 430 px the language grid uses three columns, so 400 px wide gives 3 and 500
            // gives 4.
            TranslationLanguagePanel.Columns = e.NewSize.Width < 430 ? 3 : 4;
        }

        private void DisposeReceptionLayout()
        {
            MicrophoneSettingsPopup.IsOpen = false;
            MicrophoneSettingsPopup.CustomPopupPlacementCallback = null;
            IsVisibleChanged -= ReceptionLayout_IsVisibleChanged;
            Unloaded -= ReceptionLayout_Unloaded;
        }

        /// <summary>WASAPIのデバイスIDと表示名を保持します。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private sealed class MicrophoneChoice(string id, string name)
        {
            /// <summary>
            /// The id is used for settings, endpoint volume and same-device checks, and the name is
            /// shown in the combos and helps resolve the preview device.
            /// </summary>
            public string Id { get; } = id;
            public string Name { get; } = name;
        }
        /// <summary>表示名と<c>ZalreLia.Enumes.LangEnumes</c>を保持し、AppComboBoxの表示と保存値を一致させます。</summary>
        /// <seealso cref="ZalreLia.UserControlRecognitionControl"/>
        private sealed class LanguageChoice(LangEnumes language, string displayName)
        {
            /// <summary>
            /// Language is the SelectedValuePath target, and DisplayName is the text shown in the
            /// combo.
            /// </summary>
            public LangEnumes Language { get; } = language;
            public string DisplayName { get; } = displayName;
        }
    }
}
