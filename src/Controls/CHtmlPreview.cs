/*
 * Fetches a meeting's remarks, filters them into a transcript and asks an image service for a
 * picture, keeping every result as a numbered page. GenerateAsync is the single path for both
 * button and timer runs. It checks the meeting id, the user and the usage limit, fingerprints the
 * transcript plus settings, calls the service, then shows or quietly stores the new page. Each run
 * holds a session from _operations whose validity predicate fails once the window hides, the app
 * exits or the signed-in user object changes; every await is followed by a staleness check.
 * Closing normally only hides the window; CloseAndRelease really closes it.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Models;
using static ZalreLia.Models.GetRemarkListWithTranslationModel;
using ZalreLia.Properties;
using ZalreLia.Services.AI;
using ZalreLia.UI.Shared.Controls;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MeetingRecords = ZalreLia.Services.AI.MeetingRecordService;

namespace ZalreLia.Controls;

public partial class CHtmlPreview : ToolWindow
{
    private readonly string _meetingName;
    private readonly string _meetingId;
    private readonly TimeProvider _clock;
    private readonly IGraphicRecordingService _service;
    /// <summary>
    /// Loads the meeting's remarks for a user; the public constructor binds it to the meeting id
    /// captured at construction.
    /// </summary>
    private readonly Func<UserInfo, CancellationToken, Task<List<Remark>>> _fetchRecords;
    private readonly Func<AiUsageLimitResult> _checkUsage;
    private readonly Action _recordUsage;
    /// <summary>
    /// Every generated image in creation order; the last entry is the newest and becomes the
    /// previous image for the next run.
    /// </summary>
    private readonly List<GraphicRecordingImage> _imagePages = [];
    /// <summary>
    /// Hands out one session per generation; the finally block in GenerateAsync compares against
    /// its Current to tell whether a run is still the latest.
    /// </summary>
    private readonly LatestOperationScope _operations = new();
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// Ticks once a second only to refresh the countdown text and recheck the image owner,
    /// independent of the generation interval.
    /// </summary>
    private readonly DispatcherTimer _countdownTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private bool _closed;
    /// <summary>
    /// Set by CloseAndRelease so that OnClosing lets the close go through instead of hiding.
    /// </summary>
    private bool _releaseOnClose;
    /// <summary>
    /// Blocks re-entry into GenerateAsync and keeps RestartTimer from arming while a run is in
    /// flight.
    /// </summary>
    private bool _generating;
    /// <summary>
    /// False while InitializeComponent runs, because XAML setting IsChecked and SelectedIndex can
    /// raise the wired handlers before the named controls and fields are ready.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Index into _imagePages of the shown page; -1 means nothing is shown.
    /// </summary>
    private int _selectedPage = -1;
    /// <summary>
    /// Timestamp from _clock taken when the timer was armed; null means no run is scheduled.
    /// </summary>
    private long? _scheduledAt;
    private byte[]? _currentImage;
    private BitmapSource? _currentBitmap;
    /// <summary>
    /// Hash of the last successful transcript plus settings; an automatic run with the same hash is
    /// skipped.
    /// </summary>
    private string? _lastFingerprint;
    /// <summary>
    /// Transcript that produced _currentImage, sent with it so the service can work from the
    /// previous picture.
    /// </summary>
    private GraphicRecordingTranscript? _imageTranscript;
    /// <summary>
    /// User object that made the stored images; any other AppContext.User causes ClearImage.
    /// </summary>
    private UserInfo? _imageUser;

    /// <summary>
    /// Production wiring: real image service, remark fetch for this meeting and the shared
    /// usage-limit counters.
    /// </summary>
    public CHtmlPreview(string meetingName, string meetingId, bool isHistory = false)
        : this(meetingName, meetingId, isHistory, new AzureGraphicRecordingService(
                               slot => ClientCredentialProvider.Get(slot, null), CreateClient),
            (user, token) => MeetingRecordService.FetchAsync(
                MainWindow.Instance.ApiContext,
                user.UserCode,
                user.Token,
                meetingId,
                token),
            AiUsageLimitService.Check, AiUsageLimitService.Increment)
    {
    }

    /// <summary>
    /// Takes every collaborator as a parameter and a TimeProvider defaulting to the system clock,
    /// so the countdown can run on a controlled clock.
    /// </summary>
    internal CHtmlPreview(string meetingName, string meetingId, bool isHistory,
                          IGraphicRecordingService service,
                          Func<UserInfo, CancellationToken, Task<List<Remark>>> fetchRecords,
                          Func<AiUsageLimitResult> checkUsage,
                          Action recordUsage,
                          TimeProvider? clock = null)
    {
        InitializeComponent();
        _meetingName = meetingName;
        _meetingId = meetingId;
        // All four collaborators are required; only the clock may be null.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _fetchRecords = fetchRecords ?? throw new ArgumentNullException(nameof(fetchRecords));
        _checkUsage = checkUsage ?? throw new ArgumentNullException(nameof(checkUsage));
        _recordUsage = recordUsage ?? throw new ArgumentNullException(nameof(recordUsage));
        _clock = clock ?? TimeProvider.System;
        Title = Text("GraphicRecordingTitle", "AIグラレコ");
        HeaderTitle = Title;
        HeaderSubtitle = meetingName;
        GenerateButton.Content = Text("GraphicRecordingGenerate", "画像を作成");
        CancelButton.Content = Text("GraphicRecordingCancel", "キャンセル");
        SaveButton.Content = Text("GraphicRecordingSave", "画像を保存");
        CopyButton.Content = Text("GraphicRecordingCopy", "画像をコピー");
        PortraitOption.Content = Text("GraphicRecordingPortrait", "縦向き");
        DarkOption.Content = Text("GraphicRecordingDarkShort", "暗い");
        LandscapeOption.Content = Text("GraphicRecordingLandscape", "横向き");
        LightOption.Content = Text("GraphicRecordingLightShort", "明るい");
        SettingsToggle.Content = Text("GraphicRecordingSettings", "画像・更新の設定");
        BusyLabel.Text = Text("GraphicRecordingBusy", "作成中…");
        OrientationLabel.Text = Text("GraphicRecordingOrientation", "向き");
        BackgroundLabel.Text = Text("GraphicRecordingBackground", "背景");
        StyleLabel.Text = Text("GraphicRecordingStyle", "表現");
        UpdateModeLabel.Text = Text("GraphicRecordingUpdateMode", "更新方法");
        NoticeLabel.Text = Text("GraphicRecordingNoticeShort", "AIの内容を確認してください");
        string[] styles =
        [
            Text("GraphicRecordingIllustration", "イラスト中心"),
            Text("GraphicRecordingBalanced", "中間"),
            Text("GraphicRecordingText", "テキスト中心")
        ];
        // Assumes StyleOption holds at least three items in the same order as the XAML tags
        // illustration, balanced and text.
        for (int i = 0; i < styles.Length; i++)
            ((ComboBoxItem)StyleOption.Items[i]).Content = styles[i];
        ((ComboBoxItem)UpdateModeOption.Items[0]).Content = Text("GraphicRecordingAppend", "追記");
        ((ComboBoxItem)UpdateModeOption.Items[1]).Content = Text("GraphicRecordingRedraw", "書き直し");
        AutoOption.Content = Text("GraphicRecordingAuto", "自動更新");
        EmptyMessage.Text = Text("GraphicRecordingEmpty",
            "発言を図と短いラベルでまとめます。画像を作成して始めてください。");
        Notice.Text = Text("GraphicRecordingNotice",
            "AIの画像には誤りが含まれる場合があります。発言と照らし合わせて確認してください。");
        ImageSettingsHeading.Text = Text("GraphicRecordingImageSettings", "画像の設定");
        UpdateSettingsHeading.Text = Text("GraphicRecordingUpdateSettings", "更新の設定");
        UpdateModeHint.Text = Text("GraphicRecordingAppendHint", "最新の画像に追加・補完");
        // History meetings have no new remarks arriving, so the auto-refresh checkbox and interval
        // picker are hidden.
        if (isHistory)
        {
            AutoOption.Visibility = Visibility.Collapsed;
            IntervalOption.Visibility = Visibility.Collapsed;
        }

        _timer.Tick += Timer_Tick;
        _countdownTimer.Tick += Countdown_Tick;
        // Hiding the window cancels any run and unchecks auto refresh; showing it again drops
        // images that belong to a different user.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool visible && !visible)
                Stop();
            else
                CheckImageOwner();
        };
        // Set last so that UpdateSettingsSummary and the change handlers only touch controls that
        // are fully set up.
        _initialized = true;
        UpdateSettingsSummary();
    }

    private static string Text(string name, string fallback)
    {
        // Looks the name up in the app resources for the current culture and returns the fallback
        // when the resource is missing.
        return Properties.Resources.ResourceManager.GetString(name, Properties.Resources.Culture) ?? fallback;
    }

    private static HttpClient CreateClient(string endpoint)
    {
        var handler = ZalreLia.Models.ApiContext.ApiHttpClientFactory.CreateHandler(endpoint, false);
        // Redirects are turned off only when the factory's handler is a plain HttpClientHandler;
        // other handler types keep their settings.
        if (handler is HttpClientHandler httpHandler)
            httpHandler.AllowAutoRedirect = false;
        // Image generation can be slow, so the client waits up to 180 seconds instead of the
        // default 100.
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(180)
        };
    }

    public void Init()
    {
        Topmost = true;
        CheckImageOwner();
        Show();
    }

    public void CloseAndRelease()
    {
        // Marshals to the UI thread, because the window may only be closed there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(CloseAndRelease);
            return;
        }

        if (_closed)
            return;
        _releaseOnClose = true;
        Close();
    }

    /// <summary>
    /// Any run is stopped first; the close is then cancelled and the window hidden unless release
    /// was requested or the application is shutting down, so images and settings survive reopening.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        Stop();
        base.OnClosing(e);
        if (_releaseOnClose || App.IsAppExitRequested
                            || System.Windows.Application.Current?.Dispatcher?.HasShutdownStarted == true)
            return;
        e.Cancel = true;
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Marked closed before Stop so that a late finally or timer tick sees the window as gone;
        // handlers are detached and the session scope disposed so nothing fires afterwards.
        _closed = true;
        Stop();
        _timer.Tick -= Timer_Tick;
        _countdownTimer.Tick -= Countdown_Tick;
        _operations.Dispose();
        ClearImage();
        base.OnClosed(e);
    }

    /// <summary>
    /// Cancels the current session, disarms both timers and resets the busy state. Unchecking
    /// AutoOption also raises Auto_Changed, which stops the timers again.
    /// </summary>
    private void Stop()
    {
        _operations.Cancel();
        StopTimer();
        _generating = false;

        // Stop is also reached from IsVisibleChanged and closing, and the controls are only
        // touched once construction has finished.
        if (_initialized)
        {
            AutoOption.IsChecked = false;
            SetBusy(busy: false);
        }
    }

    private void CheckImageOwner()
    {
        // Compares by reference, so a new user object for the same account still clears the
        // images.
        if (_imageUser != null && !ReferenceEquals(_imageUser, AppContext.User))
            ClearImage();
    }

    private void ClearImage()
    {
        _currentImage = null;
        _currentBitmap = null;
        _imageUser = null;
        _lastFingerprint = null;
        _imageTranscript = null;
        _imagePages.Clear();
        _selectedPage = -1;
        PreviewImage.Source = null;
        EmptyState.Visibility = Visibility.Visible;
        SaveButton.IsEnabled = false;
        CopyButton.IsEnabled = false;
        UpdatePageControls();
    }

    /// <summary>
    /// async void because it is an event handler; GenerateAsync catches its own exceptions, so none
    /// escape here.
    /// </summary>
    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        await GenerateAsync(automatic: false);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Stop();
        Status.Text = Text("GraphicRecordingCanceled", "画像の作成をキャンセルしました。");
    }

    /// <summary>
    /// Shared by the Generate button and the timer; automatic changes how empty or unchanged
    /// transcripts are reported and whether the new page is brought into view.
    /// </summary>
    private async Task GenerateAsync(bool automatic)
    {
        // Runs only one at a time and only while the window is shown.
        if (_closed || _generating || !IsVisible)
            return;
        CheckImageOwner();
        if (!MeetingRecords.IsValidMeetingId(_meetingId))
        {
            Status.Text = "会議を選択してから画像を作成してください。";
            AutoOption.IsChecked = false;
            return;
        }

        var user = AppContext.User;
        if (user == null)
        {
            AutoOption.IsChecked = false;
            return;
        }

        StopTimer();
        // The predicate captures this user, so the session turns stale the moment the signed-in
        // user object changes, the window hides or the app exits.
        var session = _operations.Begin(() =>
                                            !_closed && IsVisible && !App.IsAppExitRequested &&
                                            ReferenceEquals(user, AppContext.User));
        // Returns null when another session holds the scope, in which case this run quietly does
        // nothing.
        using var ownership = session.TryEnter();
        if (ownership == null)
            return;

        // Settings are read once before the first await so that mid-run changes cannot mix into
        // this request.
        bool portrait = PortraitOption.IsChecked == true;
        bool dark = DarkOption.IsChecked == true;
        string style = (StyleOption.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "illustration";
        var mode = (UpdateModeOption.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "redraw"
            ? GraphicRecordingUpdateMode.Redraw
            : GraphicRecordingUpdateMode.Append;
        _generating = true;
        SetBusy(busy: true);
        try
        {
            Status.Text = Text("GraphicRecordingLoading", "発言を読み込んでいます…");
            var records = await _fetchRecords(user, session.Token);
            // Checked after each await so that results from a cancelled or outdated session are
            // never shown.
            session.ThrowIfObsolete();
            // Null remarks and remarks of type 6 or 10 are left out of the transcript.
            var transcript = new GraphicRecordingTranscript(
                records.Where(record => record != null &&
                                        record.remark_type != Contanst.AppConfig.REMARK_TYPE_IMAGE &&
                                        record.remark_type != Contanst.AppConfig.REMARK_TYPE_CHATGPT)
                       .Select(record => new GraphicRecordingRemark(record.id, record.content)));
            string transcriptText = transcript.Text;
            // With nothing to draw, earlier pages are dropped as well, so the window never shows a
            // picture of remarks that are no longer there.
            if (string.IsNullOrWhiteSpace(transcriptText))
            {
                ClearImage();
                Status.Text = automatic
                    ? "対象となる発言がまだありません。次の更新まで待機します。"
                    : Properties.Resources.NoRelevantRemark;
                return;
            }

            if (!transcript.HasEnoughContent)
            {
                Status.Text = Properties.Resources.ContentTooShortToGenerate;
                return;
            }

            // Transcripts longer than 48000 characters are refused before any usage is counted;
            // 48001 characters ends in the generation error branch.
            if (transcriptText.Length > 48000)
                throw new GraphicRecordingGenerationException("発言が多いため、対象期間を短くしてください。");
            // Hash input is the transcript plus every setting, each separated by a newline; for
            // example, switching DarkOption from False to True changes the hash even when the text
            // is identical, so the next automatic run still draws.
            string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                transcriptText + "\n" + portrait + "\n" + dark + "\n" + style + "\n" + mode)));
            // Only automatic runs skip on an unchanged hash; a manual click always regenerates.
            if (automatic && fingerprint == _lastFingerprint)
            {
                Status.Text = "新しい発言はありません。次の更新まで待機します。";
                return;
            }

            var request = GraphicRecordingRequest.Create(
                transcript, _imageTranscript, _currentImage, mode, portrait, dark, style);
            bool hadPreviousImage = request.PreviousImage != null;
            // The limit is checked here, after every cheap rejection, and a refusal also ends auto
            // refresh.
            var usage = _checkUsage();
            if (!usage.IsAllowed)
            {
                Status.Text = usage.Message;
                AutoOption.IsChecked = false;
                return;
            }

            // Progress messages from the service reach the status line only while this session is
            // still current.
            var progress = new Progress<string>(message =>
            {
                if (session.IsCurrent)
                    Status.Text = message;
            });
            // Usage is counted before the service call, so a run that later fails or is cancelled
            // still counts.
            _recordUsage();
            var image = await _service.GenerateAsync(request, progress, session.Token);
            session.ThrowIfObsolete();
            // Decoding before any field is updated means an image that cannot be decoded leaves
            // the earlier pages unchanged.
            var wrapped = Decode(image.PngBytes);
            session.ThrowIfObsolete();
            // Automatic runs jump to the new page only when the user is already on the newest one;
            // with three pages and page 2 in view, the fourth is stored and page 2 stays shown.
            // With no pages, -1 equals Count - 1, so the first image is shown.
            bool show = !automatic || _selectedPage == _imagePages.Count - 1;
            _currentImage = image.PngBytes;
            _imageUser = user;
            _lastFingerprint = fingerprint;
            _imageTranscript = transcript;
            _imagePages.Add(image);
            if (show)
                ShowPage(_imagePages.Count - 1, wrapped);
            else
                UpdatePageControls();
            Status.Text = hadPreviousImage
                ? "画像に追記・補完しました。"
                : Text("GraphicRecordingReady", "画像を作成しました。");
        }
        catch (OperationCanceledException)
        {
        }
        catch (GraphicRecordingConfigurationException exception)
        {
            // A stale session does not overwrite the status line, which may already belong to a
            // newer run.
            if (session.IsCurrent)
            {
                Status.Text = exception.Message;
                AutoOption.IsChecked = false;
            }
        }
        catch (GraphicRecordingGenerationException exception)
        {
            if (session.IsCurrent)
            {
                Status.Text = exception.Message;
                AutoOption.IsChecked = false;
            }
        }
        catch (Exception exception)
        {
            // Only unexpected errors are logged; the two known exception types carry a message
            // meant for the user.
            ClsLog.Error(exception);
            if (session.IsCurrent)
            {
                Status.Text = Text("GraphicRecordingFailed", "画像を作成できませんでした。再度お試しください。");
                AutoOption.IsChecked = false;
            }
        }
        finally
        {
            // Only the latest session resets busy state and rearms the timer, so an older run
            // finishing late cannot undo a newer one's setup.
            if (ReferenceEquals(_operations.Current, session))
            {
                _generating = false;
                SetBusy(busy: false);
                // A stale session leaves auto refresh off and drops images if the user changed
                // while it ran.
                if (!session.IsCurrent)
                {
                    AutoOption.IsChecked = false;
                    CheckImageOwner();
                }
                else if (AutoOption.IsChecked == true)
                    RestartTimer();
            }
        }
    }

    private static BitmapSource Decode(byte[] bytes)
    {
        // OnLoad reads the whole stream during EndInit, so disposing the stream afterwards is
        // allowed; freezing makes the bitmap read-only and usable from any thread.
        using var stream = new MemoryStream(bytes, false);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void SetBusy(bool busy)
    {
        // Keyboard focus moves from the button about to be collapsed to the one being shown, so
        // focus is not lost when Generate and Cancel swap places.
        bool retainedFocus = !busy && CancelButton.IsKeyboardFocusWithin;
        bool releasedFocus = busy && GenerateButton.IsKeyboardFocusWithin;
        GenerateButton.IsEnabled = !busy;
        GenerateButton.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        BusyIndicator.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        EmptyMessage.Text = busy
            ? Text("GraphicRecordingBusyHelp", "発言を整理して画像にまとめています。")
            : Text("GraphicRecordingEmpty", "発言を図と短いラベルでまとめます。画像を作成して始めてください。");
        CancelButton.IsEnabled = busy;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ImageSettings.IsEnabled = !busy;
        UpdateSettings.IsEnabled = !busy;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Save and Copy stay disabled while busy and whenever the shown page belongs to another
        // user.
        bool hasCurrentOwner = _selectedPage >= 0 && ReferenceEquals(_imageUser, AppContext.User);
        SaveButton.IsEnabled = hasCurrentOwner && !busy;
        CopyButton.IsEnabled = hasCurrentOwner && !busy;
        UpdateCountdown();
        if (releasedFocus)
            CancelButton.Focus();
        else if (retainedFocus)
            GenerateButton.Focus();
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_initialized)
            return;
        // Below 1060 pixels wide the summary moves to its own row spanning all three columns.
        bool compact = e.NewSize.Width < 1060;
        Grid.SetRow(SettingsSummary, compact ? 1 : 0);
        Grid.SetColumn(SettingsSummary, compact ? 0 : 1);
        Grid.SetColumnSpan(SettingsSummary, compact ? 3 : 1);
        SettingsSummary.Margin = compact
            ? new Thickness(2, 6, 0, 2)
            : new Thickness(16, 0, 16, 0);
        // The settings panel gets the window height minus 356, kept between 64 and 200; at 780
        // high that is 424, capped to 200, and at 400 high it is 44, raised to 64.
        SettingsPanel.MaxHeight = Math.Clamp(e.NewSize.Height - 356, 64, 200);
    }

    private void Appearance_Changed(object sender, RoutedEventArgs e)
    {
        UpdateSettingsSummary();
    }

    private void Style_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateSettingsSummary();
    }

    private void UpdateSettingsSummary()
    {
        if (!_initialized)
            return;
        // Null entries, such as when a combo box has no selection, come out as empty text between
        // the separators.
        SettingsSummary.Text = string.Join(" · ", new object?[]
        {
            PortraitOption.IsChecked == true
                ? PortraitOption.Content
                : LandscapeOption.Content,
            DarkOption.IsChecked == true
                ? Text("GraphicRecordingDark", "暗い背景")
                : Text("GraphicRecordingLight", "明るい背景"),
            (StyleOption.SelectedItem as ComboBoxItem)?.Content,
            (UpdateModeOption.SelectedItem as ComboBoxItem)?.Content
        });
    }

    private void Notice_Click(object sender, RoutedEventArgs e)
    {
        NoticeToolTip.IsOpen = !NoticeToolTip.IsOpen;
    }

    private void UpdateMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized)
            return;
        // Index 1 is the redraw item and any other index shows the append hint, matching the tag
        // order in the XAML.
        UpdateModeHint.Text = UpdateModeOption.SelectedIndex == 1
            ? Text("GraphicRecordingRedrawHint", "全発言から画像全体を作り直す")
            : Text("GraphicRecordingAppendHint", "最新の画像に追加・補完");
        UpdateSettingsSummary();
    }

    private void Auto_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initialized)
            return;
        // While a run is in flight the timer is not armed; the finally block in GenerateAsync arms
        // it when the run ends.
        if (AutoOption.IsChecked == true && !_generating)
            RestartTimer();
        else
            StopTimer();
    }

    private void Interval_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_initialized && AutoOption.IsChecked == true && !_generating)
            RestartTimer();
    }

    private void RestartTimer()
    {
        StopTimer();
        if (_closed || !IsVisible || AutoOption.IsChecked != true || _generating)
            return;
        // The interval comes from the selected item's Tag in seconds; a missing or non-numeric tag
        // falls back to 300.
        if (int.TryParse((IntervalOption.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
                         out int seconds))
        {
            _timer.Interval = TimeSpan.FromSeconds(seconds);
        }
        else
        {
            _timer.Interval = TimeSpan.FromSeconds(300);
        }

        // The start time is recorded on the injected clock so the countdown can be derived from
        // elapsed time.
        _scheduledAt = _clock.GetTimestamp();
        _timer.Start();
        _countdownTimer.Start();
        UpdateCountdown();
    }

    private void StopTimer()
    {
        _timer.Stop();
        _countdownTimer.Stop();
        _scheduledAt = null;
        // StopTimer runs from Stop, which IsVisibleChanged can raise during construction, so the
        // countdown is refreshed only after initialization.
        if (_initialized)
            UpdateCountdown();
    }

    private void Countdown_Tick(object? sender, EventArgs e)
    {
        // Running this every second makes a user switch clear the images within a second while
        // auto refresh is on.
        CheckImageOwner();
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        Countdown.Visibility = AutoOption.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (AutoOption.IsChecked != true)
        {
            Countdown.Text = "";
            return;
        }

        if (_generating)
        {
            Countdown.Text = "次回：更新中…";
            return;
        }

        if (!_scheduledAt.HasValue)
        {
            Countdown.Text = "次回：待機中";
            return;
        }

        // Remaining time is the interval minus time elapsed since arming, rounded up and never
        // below zero; with a 300 second interval and 61.2 seconds gone, 238.8 rounds to 239 and
        // shows 03:59.
        double remainingSeconds = (_timer.Interval -
                                   _clock.GetElapsedTime(_scheduledAt.Value)).TotalSeconds;
        int seconds = (int)Math.Ceiling(Math.Max(0, remainingSeconds));
        Countdown.Text = $"次回まで {seconds / 60:00}:{seconds % 60:00}";
    }

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped first so it cannot tick again while the run is in progress.
        StopTimer();
        await GenerateAsync(automatic: true);
    }

    private void PreviousPage_Click(object sender, RoutedEventArgs e)
        => NavigatePage(_selectedPage - 1);

    private void NextPage_Click(object sender, RoutedEventArgs e)
        => NavigatePage(_selectedPage + 1);

    private void LatestPage_Click(object sender, RoutedEventArgs e)
        => NavigatePage(_imagePages.Count - 1);

    /// <summary>
    /// Ignores indexes outside the list or equal to the current page, so the buttons need no bounds
    /// checks of their own.
    /// </summary>
    private void NavigatePage(int index)
    {
        CheckImageOwner();
        if (index < 0 || index >= _imagePages.Count || index == _selectedPage)
            return;
        try
        {
            // Each page is decoded again from its stored PNG bytes, because only the bytes are
            // kept for pages not on screen.
            ShowPage(index, Decode(_imagePages[index].PngBytes));
        }
        catch (Exception exception)
        {
            ClsLog.Error(exception);
            Status.Text = "画像を表示できませんでした。";
        }
    }

    private void ShowPage(int index, BitmapSource bitmap)
    {
        _selectedPage = index;
        _currentBitmap = bitmap;
        PreviewImage.Source = bitmap;
        EmptyState.Visibility = Visibility.Collapsed;
        UpdatePageControls();
    }

    private void UpdatePageControls()
    {
        // With no pages this reads 0 / 0 and every navigation button is disabled.
        PageNumber.Text = $"{_selectedPage + 1} / {_imagePages.Count}";
        PreviousPageButton.IsEnabled = _selectedPage > 0;
        NextPageButton.IsEnabled = _selectedPage >= 0 &&
                                   _selectedPage < _imagePages.Count - 1;
        // Latest is enabled exactly when Next is, that is, whenever a newer page exists.
        LatestPageButton.IsEnabled = NextPageButton.IsEnabled;
        CreatedAt.Text = _selectedPage < 0
            ? ""
            : "作成 " + _imagePages[_selectedPage].CreatedAtUtc.ToLocalTime()
                  .ToString("MM/dd HH:mm:ss");
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        CheckImageOwner();
        if (_selectedPage < 0)
            return;
        var image = _imagePages[_selectedPage];
        // The bytes are copied before the modal dialog so the saved data is the image chosen now,
        // whatever happens while the dialog is open.
        byte[] bytes = (byte[])image.PngBytes.Clone();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png",
            DefaultExt = ".png",
            AddExtension = true,
            FileName = "TorreTo_" +
                       image.CreatedAtUtc.ToLocalTime().ToString("yyyyMMdd_HHmmss") +
                       ".png"
        };

        var owner = _imageUser;
        // After the dialog returns, nothing is written if the window closed or the signed-in user
        // changed during the wait.
        if (dialog.ShowDialog(this) != true || _closed || !ReferenceEquals(owner, AppContext.User))
            return;
        try
        {
            File.WriteAllBytes(dialog.FileName, bytes);
            Status.Text = Text("GraphicRecordingSaved", "画像を保存しました。");
        }
        catch (Exception exception)
        {
            ClsLog.Error(exception);
            Status.Text = Text("GraphicRecordingSaveFailed", "画像を保存できませんでした。");
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        CheckImageOwner();
        // Copies the bitmap that is currently displayed, not the newest page.
        if (_currentBitmap == null)
            return;

        try
        {
            System.Windows.Clipboard.SetImage(_currentBitmap);
            Status.Text = Text("GraphicRecordingCopied", "画像をコピーしました。");
        }
        catch (Exception exception)
        {
            ClsLog.Error(exception);
            Status.Text = Text("GraphicRecordingCopyFailed", "画像をコピーできませんでした。");
        }
    }
}
