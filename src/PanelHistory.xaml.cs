/*
 * Shows a past meeting's remarks from the shared MessageStorage.Messages collection in a floating
 * window and keeps them in step with edits and translations pushed over a websocket. Init resets
 * per-meeting state and must run before Open. Open joins the meeting, shows the window and loads
 * the history snapshot under a LatestOperationScope generation, so results that arrive after a
 * close, a meeting switch or a user switch are dropped. Socket frames are parsed in OnMessage and
 * applied on the UI thread. Updates for remarks not yet on the board wait in historyRemarkUpdates
 * until MergeHistoryBoardMessages replays them. ClosePanel cancels pending work, leaves the
 * meeting, stops the socket, writes a sentinel meeting id and hides the window rather than closing
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Networking;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Websocket.Client;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using ToolTip = System.Windows.Controls.ToolTip;
using InfrastructureStorage = ZalreLia.Infrastructure.Storage;
using UiSharedControls = ZalreLia.UI.Shared.Controls;
using UserInfo = ZalreLia.Models.UserInfo;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Threading;
using Color = System.Windows.Media.Color;
using Label = System.Windows.Controls.Label;

#pragma warning disable CS8618

namespace ZalreLia;

/// <summary> history panel
/// </summary>
public partial class PanelHistory : CWindowBase, IDisposable
{
    /// <summary>
    /// Small holder pairing a remark id with an audio path; the constructor sets both and leaves
    /// dataSetComplete false.
    /// </summary>
    class RemarkAudio
    {
        public bool dataSetComplete = false;
        public int remarkId = 0;
        public string audioPath = "";
        public RemarkAudio(int id, string path)
        {
            remarkId = id;
            audioPath = path;
        }
    }

    /// <summary> Topmost flag for panel
    /// </summary>
    public bool CurrentTopMostState = true;
    /// <summary>
    /// Each summary request gets its own generation here. Begin receives a condition (panel
    /// visible, app not exiting, same user and same meeting) that decides whether the request's
    /// results still apply, and Cancel is called when the panel hides or closes.
    /// </summary>
    private readonly LatestOperationScope meetingSummaryOperations = new();
    /// <summary>
    /// Loads meeting images by key for the user's schema version. It offers an awaitable LoadAsync
    /// and a blocking Load, and both take the imageLoadCancellation token.
    /// </summary>
    private readonly InfrastructureStorage.MeetingImageLoader meetingImageLoader = new();
    /// <summary>
    /// Counter raised by every pin request, by closing the pinned preview and by
    /// CancelImageRequests. FixImagePositionAsync records its value before awaiting and gives up if
    /// it changed, so only the newest request lays out the grid.
    /// </summary>
    private int imagePreviewRequestVersion;
    /// <summary>
    /// URL of the last socket built by InitWebsocket. It is passed to the lifecycle helpers with
    /// every error and disconnect.
    /// </summary>
    private string currentWebSocketUrl = string.Empty;
    /// <summary>
    /// One source shared by every image load of the current meeting. CancelImageRequests cancels it
    /// and ResetImageRequests swaps in a fresh one, so loads started for an earlier meeting stop
    /// once Init runs.
    /// </summary>
    private CancellationTokenSource imageLoadCancellation = new();
    /// <summary> is the current panel still be old version
    /// </summary>
    public bool IsStillBeOldVersion = false;
    /// <summary> user's comment id on the url bar
    /// </summary>
    private string UserCode { get; set; }
    /// <summary> meeting id on the url bar
    /// </summary>
    private string meetingId { get; set; }
    /// <summary> meeting password
    /// </summary>
    public string password { get; set; }
    /// <summary> a warning CEvent object to save the warnings
    /// </summary>
    private CMeetingFinishedMsg cWarningMsg;
    /// <summary> WebSocket service object instance
    /// </summary>
    private WebsocketClient ws;

    /// <summary> MainWindow object reference
    /// </summary>
    public MainWindow mainWindow;

    /// <summary>
    /// Generation scope for the history load in OpenAsync. Init, OnClosing and ClosePanelCore
    /// cancel it, and Dispose disposes it.
    /// </summary>
    private readonly LatestOperationScope historyOperations = new();
    /// <summary>
    /// Parks edit and translation updates that arrive before their remark is on the board.
    /// MergeHistoryBoardMessages takes them out again by remark id and language, and Init and
    /// ClosePanelCore clear it.
    /// </summary>
    private readonly PendingRemarkUpdates historyRemarkUpdates = new();

    /// <summary> the panel is being closed or not
    /// </summary>
    public bool IsClosed = false;

    /// <summary>
    /// Completed with true once a history snapshot has been applied and with false on any other
    /// exit. Init settles the old source with false before replacing it, so anything awaiting an
    /// earlier meeting's load is released.
    /// </summary>
    private TaskCompletionSource<bool> firstInitialized = new TaskCompletionSource<bool>();

    /// <summary> Meeting ID
    /// </summary>
    public string MeetingId
    {
        get { return meetingId; }
    }

    /// <summary> getter of current instance
    /// </summary>
    public static PanelHistory Instance
    {
        // Resolves the window registered in the base class under this type name.
        get { return (PanelHistory)GetInstance("ZalreLia.PanelHistory"); }
    }

    /// <summary>
    /// the object has been destroyed or not
    /// </summary>
    private bool mIsDisposed;

    /// <summary>
    /// Editor window reused across clicks in WindowPreviewMouseDown. It is created once and then
    /// pointed at the current socket and remark on every click.
    /// </summary>
    public CEditingMessageHistory cEditingMessage;

    /// <summary>
    /// At most one preview window at a time. A new request closes the previous one first, and
    /// ClosePanelCore closes it and clears the field.
    /// </summary>
    private CHtmlPreview cHtmlPreview;

    /// <summary>
    /// Speaker-label editor opened by ClickEdit with labelMap; Dispose releases it.
    /// </summary>
    private CEditSpeakerListHistory cEditSpeakerList;

    /// <summary> list of participants
    /// </summary>
    public List<ParticipantsMeetingCommonModel.Participant> participants = new List<ParticipantsMeetingCommonModel.Participant>();

    /// <summary> total offset for loop 
    /// </summary>
    public int totalOffset = 1;

    /// <summary> flag for temporary offset
    /// </summary>
    public bool hasTempOffset = false;

    /// <summary> temporary offset
    /// </summary>
    public int tempOffset = 0;

    /// <summary> diarization list
    /// </summary>
    public IDictionary<string, string> labelMap  = new Dictionary<string, string>();

    /// <summary> panel that holds the message being edited
    /// </summary>
    private StackPanel editingMessagePnl;

    /// <summary> edit box panel added to the message panel
    /// </summary>
    private StackPanel editingMainPnl;

    /// <summary> text block hidden while editing
    /// </summary>
    private OutlinedTextBlock editingOutlinedTextBlock;

    /// <summary> constructor
    /// </summary>
    /// <param name="window"></param>
    public PanelHistory(MainWindow window)
    {
        // Registers panelClosing so that a user close only hides the window. Any exception during
        // construction is logged at Info level and swallowed, so the constructor always returns.
        try
        {
            this.mainWindow = window;
            InitializeComponent();
            this.Closing += new CancelEventHandler(panelClosing);
            this.mIsDisposed = false;
        }
        catch (Exception ex)
        {
            ClsLog.Info(String.Format(ex.Message));
        }
    }

    #region helper function

    /// <summary> close panel
    /// </summary>
    public void ClickClose(object sender, RoutedEventArgs e)
    {
        this.ClosePanel();
    }

    private void ClickPin(object sender, RoutedEventArgs e)
    {
        // Flips the pin state and applies it to the window in one assignment. The icon and tooltip
        // then follow the new value: a filled pin means the window stays on top.
        Topmost = CurrentTopMostState = !CurrentTopMostState;
        PinIcon.Kind = CurrentTopMostState
            ? PackIconKind.PushPin
            : PackIconKind.PushPinOutline;
        PinButton.ToolTip = CurrentTopMostState
            ? UiSharedControls.WindowActionText.DisableAlwaysOnTop
            : Properties.Resources.DisplayOnTop;
    }

    private void ClickPanelSetting(object sender, RoutedEventArgs e)
    {
        // Settings open only while a network connection exists; otherwise a popup is shown and
        // nothing opens.
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }

        this.mainWindow.ShowSettingWindow(SettingsSectionKey.SubtitleBoard);
    }

    private async void ClickExport(object sender, RoutedEventArgs e)
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }

        // The export box gets the host for its dialog, this panel, the numeric meeting id and the
        // title shown in the header.
        var exportBox = new CExportBox(RootContentDialogHost, this, meetingId.ToInt(), MeetingName.Text);
        await exportBox.ShowSettingAsync();
    }

    private async void ClickMeetingSummary(object sender, RoutedEventArgs e)
    {
        // The usage quota is checked before anything else, so a spent quota shows the limit
        // message even when offline.
        var (canUse, message, _) = ZalreLia.Services.AI.AiUsageLimitService.Check();
        if (!canUse)
        {
            AiUsageLimitUi.ShowLimitReachedAndDisableSummarization(this, message);
            return;
        }

        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }

        // Without a session token the main window's timeout alert opens instead of a request.
        if (!TokenEx.HasSessionToken())
        {
            this.mainWindow.OpenAlertTimeout();
            return;
        }

        // User, meeting id and API context are captured now. The condition below can then tell,
        // after each await, whether the user or the meeting changed.
        var user = AppContext.User;
        if (user is null) return;
        var requestedMeetingId = this.meetingId;
        var apiContext = this.mainWindow.ApiContext;

        // Starts a new summary generation. The request counts as current only while the panel is
        // visible, the app is not exiting, and both user and meeting match what was captured.
        var cancellation = this.meetingSummaryOperations.Begin(()=> this.IsVisible &&
            !App.IsAppExitRequested && ReferenceEquals(user, AppContext.User) &&
            string.Equals(requestedMeetingId, this.meetingId, StringComparison.Ordinal));
        // TryEnter gives null when the generation is already superseded, and then nothing is
        // shown. The using disposes the entry when the method leaves.
        using var generation = cancellation.TryEnter();
        if (generation is null) return;

        // Hiding or closing the panel cancels the summary. Both handlers are attached here and
        // detached in finally, so they do not pile up across clicks.
        DependencyPropertyChangedEventHandler visibilityChanged = (_, args) =>
        {
            if (args.NewValue is false)
            {
                this.meetingSummaryOperations.Cancel();
            }
        };
        EventHandler closed = (_, _) => this.meetingSummaryOperations.Cancel();
        this.IsVisibleChanged += visibilityChanged;
        this.Closed += closed;
        var loading = CLoading.CreateIndependent();
        // The callback given to the loading overlay cancels the request. If the same user is still
        // signed in, it also shows the cancelled message.
        loading.ShowLoading(this, () =>
        {
            this.meetingSummaryOperations.Cancel();
            if (ReferenceEquals(user, AppContext.User))
            {
                PopupHelper.ShowMessage(
                    ZalreLia.Services.AI.MiniSummaryResult
                        .Failed(ZalreLia.Services.AI.MiniSummaryFailure.Canceled)
                        .UserMessage, this);
            }
        });
        try
        {
            // Fetches the meeting record first and then asks for a summary of it. ThrowIfObsolete
            // after each await ends the flow if the panel was hidden or the meeting or user
            // changed in the meantime.
            var history = await ZalreLia.Services.AI.MeetingRecordService.FetchAsync(
                apiContext, user.UserCode, user.Token, requestedMeetingId, cancellation.Token);
            cancellation.ThrowIfObsolete();
            var result = await ZalreLia.Services.AI.ChatGPTManage
                .RequestSummaryResultAsync(history.ToList(), cancellation.Token);
            cancellation.ThrowIfObsolete();
            // A result without text is handed to CompleteMeetingSummary, and the method ends
            // without a file dialog.
            if (!result.TryGetText(out var summaryResult))
            {
                ZalreLia.Services.AI.ChatGPTManage.CompleteMeetingSummary(result);
                return;
            }
            // The overlay is hidden before the modal save dialog opens.
            loading.HideImmediately();

            // Suggests a name from the meeting id and local time. For example, meeting 42 saved at
            // 14:05 gives 42_ followed by the yyyyMMdd digits and _1405.
            var saveFileDialog = new SaveFileDialog
            {
                DefaultExt = "txt",
                FileName = $"{meetingId}_{DateTime.Now:yyyyMMdd_HHmm}"
            };
            // The file is written only if the user confirmed and the request is still current
            // after the modal dialog returns. The text is UTF-8 with a trailing newline.
            if (saveFileDialog.ShowDialog(this) == true && cancellation.IsCurrent)
            {
                File.WriteAllText(saveFileDialog.FileName, summaryResult + Environment.NewLine, Encoding.UTF8);
            }
            // Usage is counted for any request that stayed current, even when the user cancelled
            // the save dialog.
            if (cancellation.IsCurrent) ZalreLia.Services.AI.AiUsageLimitService.Increment();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            // Failures are always logged, but the popup appears only while the request is still
            // current. Cancellations are swallowed silently by the catch above.
            if (cancellation.IsCurrent)
            {
                PopupHelper.ShowMessage(
                    ZalreLia.Services.AI.MiniSummaryResult
                        .Failed(ZalreLia.Services.AI.MiniSummaryFailure.ApiFailure)
                        .UserMessage, this);
            }
        }
        finally
        {
            // Handlers are detached first, so a later hide cannot reach a newer request through
            // this call's handlers. The overlay is then hidden and closed whatever the outcome.
            this.IsVisibleChanged -= visibilityChanged;
            this.Closed -= closed;
            loading.HideImmediately();
            loading.Close();
        }
    }

    private void ClickAIGrarecoPanel(object sender, RoutedEventArgs e)
    {
        // Same quota and network checks as the summary request.
        var (canUse, message, _) = ZalreLia.Services.AI.AiUsageLimitService.Check();
        if (!canUse)
        {
            AiUsageLimitUi.ShowLimitReachedAndDisableSummarization(this, message);
            return;
        }

        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }

        // Falls back to a name built from the meeting id when the header text is null.
        var meetingName = MeetingName.Text ?? "Meeting_" + meetingId;
        // Only one preview exists at a time: the old one is closed and released before the new one
        // is positioned relative to this panel and shown.
        cHtmlPreview?.CloseAndRelease();
        cHtmlPreview = new CHtmlPreview(meetingName, meetingId, isHistory: true);
        cHtmlPreview.SetInitialLocation(this);
        cHtmlPreview.Show();
    }

    private void ClickDeleteMessage(object sender, RoutedEventArgs e)
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }

        // The message is resolved from the row whose context menu was used; if it cannot be
        // resolved, the click does nothing.
        DisplayMessage? messageSelected = GetMessageOnContextMenuClick(e);
        if (messageSelected == null)
        {
            return;
        }

        // The row is removed from the board before the delete is sent. If the socket is not
        // running, the removal stays local only.
        this.ClearMessageSelected(messageSelected.RemarkID);
        if (this.ws is {IsRunning: true})
        {
            this.ws.Send(ws.DeleteRemark(messageSelected.RemarkID));
        }
    }

    private void ClickHideMessage(object sender, RoutedEventArgs e)
    {
        // Clears every row from the shared collection without telling the server. The next Open
        // clears and loads them again.
        this.ClearMessagesOnly();
    }

    /// <summary> update history board style
    /// </summary>
    public void UpdateUI(bool isClearContent = false)
    {
        // Transparency background colors.
        Brush foreRGB = AppContext.Settings.StreammingPanelProperties.TextBrush;
        Brush backRGB = AppContext.Settings.StreammingPanelProperties.BackgroundBrush;
        double backTransparent = AppContext.Settings.StreammingPanelProperties.Opacity;
        // With multi-colour on, the frame is plain black or white depending on the dark-background
        // setting, and the list text takes the opposite colour. Otherwise the configured text and
        // background brushes apply.
        if (AppContext.Settings.StreammingPanelProperties.AllowMultiColor)
        {
            lvMessages.Foreground = AppContext.Settings.StreammingPanelProperties.AllowBgDarkColor ? Brushes.White : Brushes.Black;
            Border.BorderBrush = AppContext.Settings.StreammingPanelProperties.AllowBgDarkColor ? Brushes.Black : Brushes.White;
            Border.Background = AppContext.Settings.StreammingPanelProperties.AllowBgDarkColor ? Brushes.Black : Brushes.White;
            this.PinButton.BorderBrush = AppContext.Settings.StreammingPanelProperties.AllowBgDarkColor ? Brushes.White : Brushes.Black;
        }
        else
        {
            lvMessages.Foreground = foreRGB;
            Border.BorderBrush = backRGB;
            Border.Background = backRGB;
            this.PinButton.BorderBrush = backRGB;
        }

        // Rows are recoloured too, because per-account colours depend on the same settings.
        RefreshAccountMessageColors();

        MeetingName.Visibility = AppContext.Settings.StreammingPanelProperties.AllowHeader ? Visibility.Visible : Visibility.Hidden;
        MeetingName.Foreground = lvMessages.Foreground;
        // The controls in the hidden TestArea take the same name, divider, stroke, translation and
        // spacing settings that rows use.
        NameTest.Visibility = AppContext.Settings.StreammingPanelProperties.AllowUserName ? Visibility.Visible : Visibility.Hidden;
        SpliteLine.Margin = AppContext.Settings.StreammingPanelProperties.AllowSpliteLine ? new Thickness(0, 1, 0, 0) : new Thickness(0, 0, 0, 0);
        lvMessages.FontSize = AppContext.Settings.StreammingPanelProperties.FontSize;
        lvMessages.FontFamily = new FontFamily(AppContext.Settings.StreammingPanelProperties.Font);
        // Stroke size scales with the font size: a 36-point font gives 36/18 = 2. With stroke off
        // it drops to 0.01 rather than zero.
        OtherTest.FontSize = AppContext.Settings.StreammingPanelProperties.AllowStroke ? AppContext.Settings.StreammingPanelProperties.FontSize * 1.0 / 18 : 0.01;
        OtherTest.Foreground = AppContext.Settings.StreammingPanelProperties.StrokeBrush;
        TranslateText.FontSize = AppContext.Settings.StreammingPanelProperties.TranslateFontSize;
        TranslateText.FontFamily = new FontFamily(AppContext.Settings.StreammingPanelProperties.TranslateFont);
        int contentMargin = AppContext.Settings.StreammingPanelProperties.FontSize;
        // Without translation the bottom gap shrinks: font size 30 gives 15, and any size up to 20
        // gives a fixed 10. With translation on, the gap equals the font size.
        if (!AppContext.Settings.RecordingSetting.IsTranslationEnable)
        {
            contentMargin = AppContext.Settings.StreammingPanelProperties.FontSize > 20 ? AppContext.Settings.StreammingPanelProperties.FontSize/2 : 10;
        }
        ContentTest.Margin = new Thickness(0, 0, 0, contentMargin);
        // The spacer font is capped at 18; for example, a list font of 24 gives 18 and 14 stays
        // 14.
        SpaceTest.FontSize = lvMessages.FontSize >= 18 ? 18 : lvMessages.FontSize;
        SpaceTest.Margin = new Thickness(0, AppContext.Settings.StreammingPanelProperties.RemarkMargin, 0, AppContext.Settings.StreammingPanelProperties.RemarkMargin);
        // Rebinding makes the list rebuild its rows with the new fonts and colours. Clearing, when
        // requested, happens after the rebind.
        ReloadMessages();

        if (isClearContent)
        {
            ClearMessagesOnly();
        }
    }

    internal void RefreshAccountMessageColors()
    {
        // Skipped once the panel is closed or disposed.
        if (IsClosed || mIsDisposed)
        {
            return;
        }

        // Colours are set on each message object, and then every property change is raised so
        // existing rows redraw without a rebind.
        foreach (DisplayMessage displayMessage in lvMessages.Items)
        {
            ApplyHistoryMessageColor(displayMessage);
            displayMessage.NotifyAllPropertiesChanged();
        }
    }

    private void ApplyHistoryMessageColor(DisplayMessage message)
    {
        StreammingPanelProperties properties = AppContext.Settings.StreammingPanelProperties;
        // A row gets the account's palette brush for both text and translation only when
        // multi-colour is on and the message has a user code. Otherwise the panel-wide brushes
        // apply.
        if (properties.AllowMultiColor && !string.IsNullOrWhiteSpace(message.UserCode))
        {
            Brush accountBrush = AccountColorPalette.GetAccountBrush(message.UserCode, properties);
            message.PanelTextColor = accountBrush;
            message.PanelTranslateTextColor = accountBrush;
            return;
        }

        message.PanelTextColor = properties.TextBrush;
        message.PanelTranslateTextColor = properties.TranslateTextBrush;
    }

    private void ResetImageRequests()
    {
        // Cancels outstanding loads, then replaces the spent source because a cancelled source
        // cannot be reset. Cancel must come before Dispose, since cancelling a disposed source
        // throws.
        CancelImageRequests();
        imageLoadCancellation.Dispose();
        imageLoadCancellation = new CancellationTokenSource();
    }

    private void CancelImageRequests()
    {
        // Raising the version also invalidates any pin request still waiting for its image.
        imagePreviewRequestVersion++;
        imageLoadCancellation.Cancel();
    }

    private async Task<bool> LoadImageFromS3Async(DisplayMessage message)
    {
        // User, key and token are captured before awaiting. The checks after the await can then
        // detect a user switch, a changed key or a cancelled meeting.
        var user = AppContext.User;
        var key = message.ImageS3Key;
        var cancellation = this.imageLoadCancellation.Token;
        if (cancellation.IsCancellationRequested || user is null || this.mIsDisposed) return false;
        // An image already on the message returns true at once, without a second download.
        if (message.ImageFileName is not null) return true;

        try
        {
            var bitmap = await this.meetingImageLoader.LoadAsync(user.Version, key, cancellation);
            // The result is dropped if the panel was disposed, the user changed, the token was
            // cancelled or the message now points to another key.
            if (cancellation.IsCancellationRequested || this.mIsDisposed ||
                !ReferenceEquals(user, AppContext.User) || key != message.ImageS3Key)
            {
                return false;
            }

            message.ImageFileName = bitmap;
            message.ImageOriginalHeight = bitmap.PixelHeight;
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and failure both return false, so callers simply stop; failures are
            // logged first.
            return false;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return false;
        }
    }

    /// <summary>
    /// Blocking variant used while building rows. It runs on the calling thread, which is the
    /// background thread when called from RefreshMessagesForCurrentLanguage.
    /// </summary>
    private void LoadImageFromS3(DisplayMessage message)
    {
        try
        {
            UserInfo? user = AppContext.User;
            CancellationToken cancellation = this.imageLoadCancellation.Token;
            if (user is null || cancellation.IsCancellationRequested) return;

            BitmapImage bitmap = this.meetingImageLoader
                .Load(user.Version, message.ImageS3Key, cancellation);
            // The bitmap is kept only if the meeting's loads were not cancelled and the same user
            // is still signed in.
            if (!cancellation.IsCancellationRequested && ReferenceEquals(user, AppContext.User))
            {
                message.ImageFileName = bitmap;
                message.ImageOriginalHeight = bitmap.PixelHeight;
            }
        }
        catch (OperationCanceledException)
        {
            // A newer meeting request superseded this cached image transfer.
        }
        catch (ObjectDisposedException)
        {
            // The panel/client has been disposed while an image load completed.
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary> Save ImageFile
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="bitmapImage"></param>
    private void SaveBitmapImageToFile(string filePath, BitmapImage bitmapImage)
    {
        BitmapEncoder encoder;
        // The encoder follows the lower-cased extension: .jpeg gives JPEG, .bmp gives BMP, and
        // anything else gives PNG. For example, photo.JPEG becomes .jpeg and is encoded as JPEG.
        string extension = Path.GetExtension(filePath).ToLower();

        switch (extension)
        {
            case ".jpeg":
                encoder = new JpegBitmapEncoder();
                break;
            case ".bmp":
                encoder = new BmpBitmapEncoder();
                break;
            default: // Default to PNG
                encoder = new PngBitmapEncoder();
                break;
        }

        encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
        // FileMode.Create overwrites an existing file of the same name.
        using (var fileStream = new FileStream(filePath, FileMode.Create))
        {
            encoder.Save(fileStream);
        }
    }

    /// <summary> Get Message on the message context menu
    /// </summary>
    private DisplayMessage? GetMessageOnContextMenuClick(RoutedEventArgs e)
    {
        // Returns the DisplayMessage behind the row whose context menu raised the event, or null
        // when none is found.
        return MessageContextMenuHelper.GetMessage(e);
    }

    #region fixed image

    private async Task<bool> FixImagePositionAsync(
        RoutedEventArgs e,
        int testColumn, int meetingRow, int imagePreviewRow,
        int meetingColumn, int imagePreviewColumn)
    {
        // The version is taken before any await. If another pin request, closing the preview or a
        // cancel raises it meanwhile, this request quits without touching the layout.
        int requestVersion = ++imagePreviewRequestVersion;

        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return false;
        }

        DisplayMessage? selectedMessage = GetMessageOnContextMenuClick(e);
        // The image must be loaded, or already on the message, before the layout changes, so a
        // failed load leaves the current layout as it is.
        if (selectedMessage is null || !await LoadImageFromS3Async(selectedMessage))
        {
            return false;
        }

        if (requestVersion != imagePreviewRequestVersion)
        {
            return false;
        }

        // Every span is first reset to a single cell, so each caller widens only what its side
        // needs. For example, the top pin puts the image in row 0 and messages in row 1, then
        // spans both across two columns.
        Grid.SetColumnSpan(TestArea, 1);
        Grid.SetRowSpan(MeetingArea, 1);
        Grid.SetRowSpan(ImageBorder, 1);
        Grid.SetColumnSpan(MeetingArea, 1);
        Grid.SetColumnSpan(ImageBorder, 1);

        Grid.SetRow(MeetingArea, meetingRow);
        Grid.SetRow(ImageBorder, imagePreviewRow);
        Grid.SetColumn(TestArea, testColumn);
        Grid.SetColumn(MeetingArea, meetingColumn);
        Grid.SetColumn(ImageBorder, imagePreviewColumn);

        ImagePreviewArea.Source = selectedMessage.ImageFileName;
        ImageBorder.Visibility = Visibility.Visible;
        return true;
    }

    private void CloseFixImage_Click(object sender, RoutedEventArgs e)
    {
        // Raises the version so a pin request still loading cannot reopen the preview after it was
        // closed. It then restores the layout where messages cover the whole grid.
        imagePreviewRequestVersion++;
        ImageBorder.Visibility = Visibility.Collapsed;
        Grid.SetColumn(TestArea, 0);
        Grid.SetColumnSpan(TestArea, 2);
        Grid.SetRow(MeetingArea, 0);
        Grid.SetColumn(MeetingArea, 0);
        Grid.SetRowSpan(MeetingArea, 2);
        Grid.SetColumnSpan(MeetingArea, 2);
    }

    private async void ClickImageTopFixed(object sender, RoutedEventArgs e)
    {
        if (!await this.FixImagePositionAsync(e,
                testColumn: 0, meetingRow: 1, imagePreviewRow: 0,
                meetingColumn: 0, imagePreviewColumn: 0))
        {
            return;
        }
        // Image above the messages: image and messages both span two columns, and a bottom border
        // under the image separates them.
        Grid.SetColumnSpan(TestArea, 2);
        Grid.SetColumnSpan(MeetingArea, 2);
        Grid.SetColumnSpan(ImageBorder, 2);
        MeetingArea.Margin = new Thickness(0, 5, 0, 0);
        ImagePreviewArea.Margin = new Thickness(0, 0, 0, 3);
        ImageBorder.BorderThickness = new Thickness(0, 0, 0, 2);
    }

    private async void ClickImageBottomFixed(object sender, RoutedEventArgs e)
    {
        if (!await this.FixImagePositionAsync(e,
                testColumn: 0, meetingRow: 0, imagePreviewRow: 1,
                meetingColumn: 0, imagePreviewColumn: 0))
        {
            return;
        }
        // Image below the messages, separated by a top border on the image; both span two columns.
        Grid.SetColumnSpan(TestArea, 2);
        Grid.SetColumnSpan(MeetingArea, 2);
        Grid.SetColumnSpan(ImageBorder, 2);
        MeetingArea.Margin = new Thickness(0, 0, 0, 5);
        ImagePreviewArea.Margin = new Thickness(0, 3, 0, 0);
        ImageBorder.BorderThickness = new Thickness(0, 2, 0, 0);
    }

    private async void ClickImageRightFixed(object sender, RoutedEventArgs e)
    {
        if (!await this.FixImagePositionAsync(e,
                testColumn: 0, meetingRow: 0, imagePreviewRow: 0,
                meetingColumn: 0, imagePreviewColumn: 1))
        {
            return;
        }
        // Image to the right: image and messages sit side by side spanning both rows, with a left
        // border on the image.
        Grid.SetRowSpan(MeetingArea, 2);
        Grid.SetRowSpan(ImageBorder, 2);
        MeetingArea.Margin = new Thickness(0, 0, 5, 0);
        ImagePreviewArea.Margin = new Thickness(3, 0, 0, 0);
        ImageBorder.BorderThickness = new Thickness(2, 0, 0, 0);
    }

    private async void ClickImageLeftFixed(object sender, RoutedEventArgs e)
    {
        if (!await this.FixImagePositionAsync(e,
                testColumn: 1, meetingRow: 0, imagePreviewRow: 0,
                meetingColumn: 1, imagePreviewColumn: 0))
        {
            return;
        }
        // Image to the left: messages move to column 1, and the image border sits on its right
        // edge.
        Grid.SetRowSpan(MeetingArea, 2);
        Grid.SetRowSpan(ImageBorder, 2);
        MeetingArea.Margin = new Thickness(5, 0, 0, 0);
        ImagePreviewArea.Margin = new Thickness(0, 0, 3, 0);
        ImageBorder.BorderThickness = new Thickness(0, 0, 2, 0);
    }
    private async void ClickSaveImage(object sender, RoutedEventArgs e)
    {
        DisplayMessage messageSelected = this.GetMessageOnContextMenuClick(e);
        if (messageSelected == null)
        {
            return;
        }

        SaveFileDialog saveFileDialog = new SaveFileDialog
        {
            FileName = "Image",
            DefaultExt = ".png",
            Filter = "PNG Files (.png)|*.png|JPEG Files (.jpeg)|*.jpeg|BMP Files (.bmp)|*.bmp"
        };

        // The path is chosen before the image is fetched, so the download runs only after the user
        // confirms. A failed load writes nothing.
        var result = saveFileDialog.ShowDialog();
        if (result == true)
        {
            try
            {
                if (!await this.LoadImageFromS3Async(messageSelected)) return;
                // Only a BitmapImage source can be encoded here; any other source type ends
                // quietly.
                if (messageSelected.ImageFileName is not BitmapImage bm)
                {
                    return;
                }

                SaveBitmapImageToFile(saveFileDialog.FileName, bm);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }
    }
    private void ClickHideImage(object sender, RoutedEventArgs e)
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }

        DisplayMessage? messageSelected = this.GetMessageOnContextMenuClick(e);
        if (messageSelected != null)
        {
            // Hiding an image removes its whole row from this board only. Unlike delete, nothing
            // is sent over the socket.
            this.ClearMessageSelected(messageSelected.RemarkID);
        }
    }

    #endregion

    /// <summary> Wait and check when panel is closing
    /// </summary>
    private void panelClosing(object sender, CancelEventArgs e)
    {
        // During app exit or dispatcher shutdown the close goes ahead. Otherwise ClosePanel hides
        // the window and the close is cancelled, so the same window is reused for the next
        // meeting.
        if (App.IsAppExitRequested || Application.Current?.Dispatcher?.HasShutdownStarted == true)
        {
            return;
        }

        ClosePanel();
        e.Cancel = true;
    }
    #endregion

    #region interface implementation

    /// <summary>
    /// release
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// release the websocket and child windows
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Locks on the instance so two disposals cannot interleave; the flag turns every later
        // call into a no-op.
        lock (this)
        {
            if (this.mIsDisposed)
            {
                return;
            }

            this.mIsDisposed = true;
            // Stops history work and hides the panel through ClosePanel. Then the socket is
            // stopped and disposed, and the speaker editor is released.
            this.historyOperations.Dispose();
            this.ClosePanel();
            if (this.ws != null)
            {
                try
                {
                    if (this.ws.IsRunning)
                    {
                        // The socket is stopped with a normal closure only while it is running.
                        // Errors are reported and logged, and the field is cleared either way.
                        this.ws.Stop(WebSocketCloseStatus.NormalClosure, "");
                    }

                    this.ws.Dispose();
                }
                catch (Exception ex)
                {
                    this.WebsocketHandleError(ex);
                    ClsLog.Error(ex);
                }

                this.ws = null;
            }

            this.cEditSpeakerList?.Dispose();
            this.cEditSpeakerList = null;
        }
    }

    /// <summary> stop pending work when the window is closing
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // Runs on every close attempt, before panelClosing can cancel it. Pending loads therefore
        // stop and IsClosed is set even when the window only hides.
        this.historyOperations.Cancel();
        this.CancelImageRequests();
        this.IsClosed = true;
        base.OnClosing(e);
    }

    #endregion

    #region member function

    /// <summary> initialization of panel, this function will be called before panel show up.
    /// </summary>
    /// <param name="meetingCreatedUserCode">meeting created user code</param>
    /// <param name="meetingId">meetingID</param>
    /// <param name="meetingName">meeting name</param>
    public void Init(string meetingCreatedUserCode, string meetingId, string meetingName)
    {
        // Cancels the previous meeting's load and marks the panel open again. The old completion
        // source is settled with false before a fresh one is created below.
        this.historyOperations.Cancel(); this.IsClosed = false;
        this.firstInitialized.TrySetResult(false);
        // New token source for this meeting's images.
        this.ResetImageRequests();
        this.meetingId = meetingId;
        // Parked updates belong to the previous meeting and are dropped.
        this.historyRemarkUpdates.Clear();
        MeetingName.Text = meetingName;
        // Paging state resets. totalOffset becomes -1, and OpenAsync passes that value to the
        // history loader.
        totalOffset = -1; hasTempOffset = false; tempOffset = 0;
        firstInitialized = new TaskCompletionSource<bool>();
        // A new shared collection replaces the old one; ApplyHistoricalMessages and ReloadMessages
        // bind the list to it.
        MessageStorage.Messages = new ObservableCollectionEX<DisplayMessage>();
        // The summary and preview buttons show only for users with the isUseChatGPT flag.
        Visibility requestVisibility = AppContext.User.isUseChatGPT ? Visibility.Visible : Visibility.Collapsed;
        RequestSummaryMenu.Visibility = requestVisibility;
        RequestAIGrarecoMenu.Visibility = requestVisibility;

        // UpdateUI rebinds the list to the new empty collection.
        this.UpdateUI();
        MessageStorage.Users = new List<ParticipantsMeetingCommonModel.Participant>();
        MessageStorage.ParticipationUserCodeList = new List<string>();

        // Only allow reading own password.
        this.password = "";
        if (AppContext.User!.Version is SchemaVersionEnum.ObnoZa303 or SchemaVersionEnum.ObnoZa2019)
        {
            // The password file is read only when the current user created the meeting and the
            // schema version is one of the two listed.
            if (meetingCreatedUserCode == AppContext.User.UserCode)
            {
                var path = AppConfig.MeetingPasswordPath;
                if (!File.Exists(path))
                {
                    // A missing file is created empty, and the password is set to an empty string.
                    File.Create(path).Close();
                    this.password = "";
                }
                else
                {
                    var content = File.ReadAllText(path);
                    List<MeetingPasswordInfo>? meetingPasswordInfo = new List<MeetingPasswordInfo>();
                    // Content that cannot be parsed is logged and leaves the list empty. If the
                    // JSON is the literal null, the list becomes null. Either way no password is
                    // assigned.
                    if (!string.IsNullOrEmpty(content))
                    {
                        try
                        {
                            meetingPasswordInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MeetingPasswordInfo>>(content);
                        }
                        catch (Exception ex)
                        {
                            ClsLog.Error(ex);
                        }
                    }

                    if (meetingPasswordInfo is {Count: > 0})
                    {
                        // Entries are stored encrypted. Each entry's user code and meeting id are
                        // decrypted and compared to find this meeting's entry.
                        var meetingPwInfo = meetingPasswordInfo
                            .Where(info =>
                                EncryptionHelper.Decrypt(info.UserCode) == AppContext.User.UserCode
                                && EncryptionHelper.Decrypt(info.MeetingId) == meetingId).FirstOrDefault();

                        // If entries exist but none match, the password becomes the localised
                        // not-saved text. With no entries at all, it stays empty.
                        this.password = meetingPwInfo == null //if has AppSetting but no matching pw.
                            ? Properties.Resources.PasswordNotSavedCorrectly
                            : EncryptionHelper.Decrypt(meetingPwInfo.Password);
                    }
                }
            }
        }

        this.UserCode = AppContext.User.UserCode;
    }

    /// <summary>
    /// async void entry point for callers that cannot await. Any failure from OpenAsync is logged
    /// and never rethrown.
    /// </summary>
    public async void Open()
    {
        try
        {
            await OpenAsync();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    private async Task OpenAsync()
    {
        // Socket callbacks also call this method. Off the UI thread it re-enters itself on the
        // dispatcher and waits for the inner task.
        if (!this.Dispatcher.CheckAccess())
        {
            await this.Dispatcher.InvokeAsync<Task>(OpenAsync).Task.Unwrap();
            return;
        }

        // Only a hidden, live panel opens. A visible panel ignores repeat calls, for example a
        // reconnect while it is shown.
        if (!mIsDisposed && !IsClosed && !this.IsVisible)
        {
            try
            {
                // The join request goes out first and needs ws from InitWebsocket. A failure here
                // is reported but does not stop the panel from showing.
                ws.Send(ws.ConnectMeeting());
            }
            catch (Exception ex)
            {
                this.WebsocketHandleError(ex);
                ClsLog.Error(ex);
            }

            var user = AppContext.User;
            if (user is null) return;
            var requestedMeeting = this.meetingId;
            // The load stays current only while the panel is open, not disposed, visible, and on
            // the same meeting and user.
            var latest = this.historyOperations.Begin(()=> !this.mIsDisposed && !this.IsClosed &&
                this.IsVisible && this.meetingId == requestedMeeting && ReferenceEquals(AppContext.User, user));
            // Position, pin state and a cleared board are applied before Show, and the layout is
            // forced so the window appears before the slow load starts.
            this.SetState();
            this.Topmost = this.CurrentTopMostState;
            this.UpdateUI(true);
            this.Show();
            this.UpdateLayout();

            // If another open or a close has already superseded this generation, nothing is
            // loaded.
            using var generation = latest.TryEnter();
            if (generation is null) return;
            // Keeps this open's completion source, because Init may replace the field while the
            // load is awaiting.
            var completion = this.firstInitialized;
            var loading = new CSimpleLoading(this, this.Topmost);
            loading.Show();

            try
            {
                // Yields at background priority so the window and loading indicator can paint
                // before the request starts.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                latest.ThrowIfObsolete();
                var snapshot = await ZalreLia.Services.Meetings.MeetingHistoryLoader.LoadAsync(
                    this.mainWindow.ApiContext, user.UserCode, user.Token, requestedMeeting, totalOffset, latest.Token);
                latest.ThrowIfObsolete();
                // Avatars are built from the participant data, which then replaces participants; a
                // missing list becomes empty.
                snapshot.Participants?.CreateAvatarImage();
                participants = snapshot.Participants?.data ?? [];

                // An empty snapshot leaves labelMap and the edit button as they were and adds no
                // rows.
                if (snapshot.Remarks.Count > 0)
                {
                    labelMap.Clear(); // The diarization list is replaced with the initial remark scan result.
                    if (snapshot.Diarization is not null)
                    {
                        // Builds the speaker edit list from the snapshot's labels; a missing label
                        // list counts as empty.
                        foreach (string label in snapshot.Diarization.label_list ?? [])
                        {
                            // Ignore combined "A / B" labels for the edit list; add single labels that do not share a key.
                            if (!label.Contains(" / ") && !labelMap.ContainsKey(label)) labelMap.Add(label, label);
                        }
                        // The speaker edit button appears only when at least one single label
                        // exists. For example, labels A, B and A / B give two entries and show the
                        // button.
                        LabelGrid.Visibility = labelMap.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    }

                    this.ApplyHistoricalMessages(snapshot.Remarks);
                }

                // True marks success. The later attempt to set false in finally is then ignored,
                // because a completion source keeps its first result.
                completion.TrySetResult(true);
            }
            catch (OperationCanceledException)
            {
                // Closing or switching meetings makes pending history work obsolete.
            }
            catch (ZalreLia.Services.Meetings.MeetingHistoryLoader.LoadException ex)
            {
                // Errors from a superseded load are dropped silently. Proxy authentication gets
                // its own popup; other load errors are logged and show the loader's message.
                if (!latest.IsCurrent) return;
                if (ex.ProxyAuthenticationRequired)
                {
                    PopupHelper.ShowProxyAuthenticationRequiredMessage();
                }
                else
                {
                    ClsLog.Error(ex);
                    PopupHelper.ShowMessage(ex.Message);
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            finally
            {
                completion.TrySetResult(false);
                loading.Close();
            }
        }
    }

    private void ApplyHistoricalMessages(List<GetRemarkListModel.Message> remarks)
    {
        // Builds rows in the snapshot's order and then merges them into the shared collection.
        List<DisplayMessage> messages = new();
        foreach (var remark in remarks)
        {
            // Looks up the participant by user code to supply face, colours and avatar. A remark
            // whose user is not in the list gets nulls for these.
            var participant = participants.Where(x => x.user_code == remark.user_code).FirstOrDefault();
            DisplayMessage message = new DisplayMessage();
            message.UserName = remark.user_name;
            message.RemarkType = remark.remark_type;
            message.UserCode = remark.user_code;
            message.RemarkID = remark.id;
            // Parses the remark uuid against this meeting and user into an order value. That value
            // later drives reordering and sequence recording.
            message.WebSocketRemarkOrder = RemarkOrder.Parse(
                remark.remark_uuid, meetingId, remark.user_code);
            message.Status = MessageStatusEnum.Final;
            message.FaceImageSrc = participant?.face_image; // face image
            message.CodeColor = participant?.code_color;
            message.Background = participant?.background;
            message.Avatar = participant?.avatar;
            message.AudioPath = remark.audio_path;
            message.isDiarization = "Collapsed";
            message.isAutoCorrect = "Collapsed";
            message.Label = ""; // default label an empty string
            message.RawLanguage = AppContext.Settings.RecordingSetting.Lang.GetSocketLang();
            message.OriginalLabel = "";

            // Rows are built only for these types: type 6 with an image key, type 0 with text and
            // an optional diarization label, and type 10 unless the setting keeps those off this
            // board. Type 5 and every other type are skipped.
            if (remark.remark_type != 5)
            {
                if (remark.remark_type == 6)
                {
                    message.Content = EnumEx.GetImageAlterTextLang<int>(AppContext.Settings.RecordingSetting.Lang);
                    message.ImageS3Key = remark.image_file_name;
                    // An image remark without a key is skipped. Otherwise the image loads
                    // synchronously and is sized to a third of the saved panel height; for
                    // example, 600 gives 200.
                    if (string.IsNullOrEmpty(message.ImageS3Key)) continue;
                    LoadImageFromS3(message);
                    message.ImageDisplayHeight = AppContext.Settings.Size.Height / 3;
                }
                else if (remark.remark_type == 0)
                {
                    // content
                    message.Content = remark.content;

                    // diarization
                    if (AppContext.Settings.RecordingSetting.IsDiarization && remark.diarization != "")
                    {
                        // Label and OriginalLabel start equal. EditDiarization later changes only
                        // Label, and only on rows whose OriginalLabel is not empty.
                        message.isDiarization = "Visible";
                        message.Label = remark.diarization;
                        message.OriginalLabel = remark.diarization;
                    }
                }
                else if (remark.remark_type is 10 && !AppContext.Settings.StreammingPanelProperties.IsChatGPTShowOnlyOnExtractionBoard)
                {
                    message.Content = remark.content;
                }
                else continue;

                // speeched_at is converted with the current culture's rules; a value that cannot
                // be parsed throws, and OpenAsync's catch logs it.
                message.DateTime = Convert.ToDateTime(remark.speeched_at);
                ApplyHistoryMessageColor(message);
                messages.Add(message);
            }
        }

        // Rows already on the board are matched by remark id during the merge, and the list is
        // bound to the result afterwards.
        this.MergeHistoryBoardMessages(messages);

        lvMessages.ItemsSource = MessageStorage.Messages;
    }

    /// <summary> close panel
    /// </summary>
    private void ClosePanel()
    {
        // Switches to the UI thread synchronously, so callers on other threads block until the
        // panel is hidden.
        if (!this.Dispatcher.CheckAccess())
        {
            this.Dispatcher.Invoke(this.ClosePanel); return;
        }
        // Leaving and disconnecting are passed in as actions. Each runs inside its own error
        // guard, so a failing unsubscribe cannot stop the disconnect.
        ClosePanelCore(UnsubscribeWebsocket, DisconnectWebsocket);
    }

    private void ClosePanelCore(Action unsubscribe, Action disconnect)
    {
        // Order matters: loads, parked updates and image requests are cancelled first. The leave
        // message goes out before the socket stops, because it is sent only on a running socket.
        this.Dispatcher.VerifyAccess(); this.historyOperations.Cancel();
        this.historyRemarkUpdates.Clear();
        this.CancelImageRequests();
        TryCloseHistoryResource(unsubscribe); TryCloseHistoryResource(disconnect);
        // The preview field is cleared before its close runs.
        CHtmlPreview? preview = this.cHtmlPreview; this.cHtmlPreview = null;
        if (preview is not null) TryCloseHistoryResource(preview.CloseAndRelease);
        try
        {
            this.UpdateUI(true);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
        finally
        {
            // The sentinel id makes late socket updates and language refreshes give up. It is set
            // in finally, so even a failing UpdateUI leaves the panel hidden and marked.
            this.meetingId = "{***}";
            this.Hide();
        }
    }

    private static void TryCloseHistoryResource(Action close)
    {
        // Runs one teardown step and logs any exception, so the next step still runs.
        try { close(); }
        catch (Exception ex) { ClsLog.Error(ex); }
    }

    /// <summary>
    /// Reload items in the history list
    /// </summary>
    public void ReloadMessages()
    {
        // Setting null first forces a full rebind even when the collection instance has not
        // changed.
        lvMessages.ItemsSource = null;
        lvMessages.ItemsSource = MessageStorage.Messages;
    }

    /// <summary> Reload history messages using the current app language and save the result to RAM.
    /// </summary>
    public void RefreshMessagesForCurrentLanguage()
    {
        // Nothing to refresh when the panel is hidden or disposed, or when it holds no real
        // meeting (an empty id or the close sentinel).
        if (!IsVisible || mIsDisposed || string.IsNullOrEmpty(meetingId) || meetingId == "{***}")
        {
            return;
        }

        var requestedMeeting = meetingId;
        var requestedUser = AppContext.User;
        // The remark list is fetched off the UI thread. Meeting and user are captured first for
        // the check that runs on the UI thread later.
        BackgroundThreadHelper.Start(() =>
        {
            try
            {
                var headerTokens = AuthenticatedRequestHeaders.Create(requestedUser);

                // The body template is filled with the numeric meeting id and a page value of -1.
                var result = this.mainWindow.ApiContext.GetRemarkListCommonVersion.PostWithHeaderCall(
                    headerTokens,
                    "\"id\":{0},\"page\":{1}",
                    requestedMeeting.ToInt(), (-1));

                // The proxy popup is shown from this background thread directly, while the error
                // popup below goes through the dispatcher.
                if (result.StatusCode is HttpStatusCode.ProxyAuthenticationRequired)
                {
                    PopupHelper.ShowProxyAuthenticationRequiredMessage();
                    return;
                }

                if (result.StatusCode is not HttpStatusCode.OK)
                {
                    ClsLog.Error(result.StatusCode);
                    string mess = MessageDefault.CommonMessage;
                    // The server's message is shown only when it is one of the known response
                    // messages; otherwise the common message is used.
                    if (MessageDefault.ResponseMessages.Contains(result.Message))
                    {
                        mess = result.Message;
                    }

                    // Call Ui Thread
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        PopupHelper.ShowMessage(mess);
                    }));
                    return;
                }

                // Rows are built on this thread, including the blocking image loads.
                var messages = this.BuildDisplayMessages(result.Data.data);
                Application.Current.Dispatcher.Invoke(()=>
                {
                    // Results are dropped if the panel closed or hid, or if the meeting or user
                    // changed during the request.
                    if (this.IsClosed || !this.IsVisible || this.meetingId != requestedMeeting ||
                        !ReferenceEquals(AppContext.User, requestedUser))
                    {
                        return;
                    }

                    // Rows the server no longer returns are removed, remaining rows take the
                    // current language, and then fresh rows are merged. For example, board ids 1,
                    // 2, 3 and server ids 2, 3, 4 leave 2 and 3 and add 4.
                    var ids = messages.Select(message => message.RemarkID).ToHashSet();
                    foreach (var stale in MessageStorage.Messages.Where(message => !ids.Contains(message.RemarkID)).ToArray())
                    {
                        MessageStorage.Messages.Remove(stale);
                    }
                    foreach (var existing in MessageStorage.Messages)
                    {
                        existing.RawLanguage = AppContext.Settings.RecordingSetting.Lang.GetSocketLang();
                    }
                    this.MergeHistoryBoardMessages(messages);
                    UpdateUI();

                    // Selects the last row and scrolls it into view.
                    if (MessageStorage.Messages.Count > 0)
                    {
                        lvMessages.SelectedIndex = lvMessages.Items.Count - 1;
                        lvMessages.FindScrollViewer()?.ScrollToBottom();
                    }
                });
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        });
    }

    private List<DisplayMessage> BuildDisplayMessages(List<GetRemarkListModel.Message>? remarks)
    {
        var messages = new List<DisplayMessage>();
        // A null list gives no rows.
        if (remarks == null)
        {
            return messages;
        }

        // Reverses the caller's list in place before building, so rows come out in the opposite
        // order to the server's list.
        remarks.Reverse();
        foreach (var remark in remarks)
        {
            var participant = participants.Where(x => x.user_code == remark.user_code).FirstOrDefault();
            DisplayMessage message = new DisplayMessage();
            message.UserName = remark.user_name;
            message.RemarkType = remark.remark_type;
            message.UserCode = remark.user_code;
            message.RemarkID = remark.id;
            message.WebSocketRemarkOrder = RemarkOrder.Parse(
                remark.remark_uuid, meetingId, remark.user_code);
            message.Status = MessageStatusEnum.Final;
            message.FaceImageSrc = participant?.face_image; // face image
            message.CodeColor = participant?.code_color;
            message.Background = participant?.background;
            message.Avatar = participant?.avatar;
            message.AudioPath = remark.audio_path;
            message.isDiarization = "Collapsed";
            message.isAutoCorrect = "Collapsed";
            message.Label = ""; // default label an empty string
            message.RawLanguage = AppContext.Settings.RecordingSetting.Lang.GetSocketLang();
            message.OriginalLabel = "";

            if (remark.remark_type != 5)
            {
                if (remark.remark_type == 6)
                {
                    message.Content = EnumEx.GetImageAlterTextLang<int>(AppContext.Settings.RecordingSetting.Lang);
                    message.ImageS3Key = remark.image_file_name;
                    if (string.IsNullOrEmpty(message.ImageS3Key)) continue;
                    LoadImageFromS3(message);
                    message.ImageDisplayHeight = AppContext.Settings.Size.Height / 3;
                }
                else if (remark.remark_type == 0)
                {
                    // content
                    message.Content = remark.content;

                    // diarization
                    if (AppContext.Settings.RecordingSetting.IsDiarization && remark.diarization != "")
                    {
                        message.isDiarization = "Visible";
                        message.Label = remark.diarization;
                        message.OriginalLabel = remark.diarization;
                    }
                }
                else if (remark.remark_type is 10 && !AppContext.Settings.StreammingPanelProperties.IsChatGPTShowOnlyOnExtractionBoard)
                {
                    message.Content = remark.content;
                }
                else continue;

                message.DateTime = Convert.ToDateTime(remark.speeched_at);
                // Unlike ApplyHistoricalMessages, this assigns the panel-wide brushes. The
                // UpdateUI call that follows recolours rows per account.
                message.PanelTextColor = AppContext.Settings.StreammingPanelProperties.TextBrush;
                message.PanelTranslateTextColor = AppContext.Settings.StreammingPanelProperties.TranslateTextBrush;
                messages.Add(message);
            }
        }

        return messages;
    }

    /// <summary> click context menu to edit message
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ClickEditMessage(object sender, RoutedEventArgs e)
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }

        // Only one inline editor at a time; an open one is closed first.
        if (editingMainPnl != null)
        {
            HideEditTextBox();
        }

        // The menu's placement target is the row grid, whose DataContext is the selected message.
        ContextMenu ParentMenu = (ContextMenu)((MenuItem)e.Source).Parent;
        Grid target = (Grid)ParentMenu.PlacementTarget;
        DisplayMessage messageSelected = (DisplayMessage)target.DataContext;

        /* The skeleton of the Messages panel is :
        Messages panel
        ---StackPanel  - control the panel item display
        ------Outline message - outline text component (current display)
        ------StackPanel - Edit panel editTextBox
        ---------EditTextBox - TextBox text component editTextbox
        ---------StackPanel
        ------------Button - SAVE
        ------------Button - Cancel
         */

        #region edit message box initial

        OutlinedTextBlock currentOutlinedTextBlock = target.GetChildOfType<OutlinedTextBlock>();
        // The index is found once here. Both save paths later write the edited copy back at this
        // position.
        int messageIndex = PanelStreamMessageCollectionHelper.IndexOfLastByRemarkId(
            MessageStorage.Messages, currentOutlinedTextBlock.RemarkID);

        // The text box copies the row's font and current width so the editor lines up with the
        // text it replaces.
        TextBox textBoxEdit = new TextBox
        {
            Text = currentOutlinedTextBlock.Text,
            Width = currentOutlinedTextBlock.ActualWidth,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = currentOutlinedTextBlock.FontFamily,
            FontSize = currentOutlinedTextBlock.FontSize,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2B2B2B")),
            CaretBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2B2B2B")),
            Background = Brushes.White,
            BorderBrush = (Brush)Application.Current.FindResource("AppBorderBrush"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            TextAlignment = TextAlignment.Left,
            AcceptsReturn = true
        };
        textBoxEdit.FocusVisualStyle = null;

        // the edit box enter root panel
        StackPanel messagePanel = (StackPanel)currentOutlinedTextBlock.Parent;
        // The original text is collapsed while the editor sits below it in the same stack panel.
        currentOutlinedTextBlock.Visibility = Visibility.Collapsed;

        // editing meesage textbox
        StackPanel editingPnl = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(10),
        };

        Button btnSaveEdit = new Button
        {
            Content = Properties.Resources.Save,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 140,
            Style = (Style)Application.Current.FindResource("AccentTextButton"),
        };
        // Save acts only on non-blank, changed text. The socket message carries remark id, text,
        // recording language and the remark's order value when known. The board row is replaced by
        // an edited clone even when the socket is down.
        btnSaveEdit.Click += (s, ev) =>
        {
            try
            {
                CheckToken();
                if (textBoxEdit.Text.Trim() != "" && !textBoxEdit.Text.Equals(currentOutlinedTextBlock.Text))
                {
                    if (this.ws is {IsRunning: true})
                    {
                        this.ws.Send(ws.MeetingChanelEditRemark(currentOutlinedTextBlock.RemarkID,
                            textBoxEdit.Text, AppContext.Settings.RecordingSetting.Lang.GetSocketLang(),
                            messageSelected.WebSocketRemarkOrder?.Value));
                    }

                    var editedMessage = messageSelected.Clone();
                    editedMessage.Content = textBoxEdit.Text;
                    MessageStorage.Messages[messageIndex] = editedMessage;
                }

                HideEditTextBox();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        };
        // The cursor overrides follow the panel's drag rule: an arrow over controls and the move
        // cursor elsewhere.
        btnSaveEdit.MouseEnter += (s, ev) =>
        {
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Arrow;
        };
        btnSaveEdit.MouseLeave += (s, ev) =>
        {
            System.Windows.Input.Mouse.OverrideCursor = Cursors.SizeAll;
        };

        Button btnCancel = new Button
        {
            Margin = new Thickness(10, 0, 0, 0),
            Content = Properties.Resources.Cancel,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 140,
            Style = (Style)Application.Current.FindResource("TextButton"),
        };
        btnCancel.Click += (s, ev) =>
        {
            HideEditTextBox();
        };
        btnCancel.MouseEnter += (s, ev) =>
        {
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Arrow;
        };
        btnCancel.MouseLeave += (s, ev) =>
        {
            System.Windows.Input.Mouse.OverrideCursor = Cursors.SizeAll;
        };

        editingPnl.Children.Add(btnSaveEdit);
        editingPnl.Children.Add(btnCancel);

        StackPanel textboxparentpnl = new StackPanel();
        textboxparentpnl.VerticalAlignment = VerticalAlignment.Center;
        textboxparentpnl.HorizontalAlignment = HorizontalAlignment.Center;

        textboxparentpnl.Children.Add(textBoxEdit);
        textboxparentpnl.Children.Add(editingPnl);
        messagePanel.Children.Add(textboxparentpnl);

        // Remembered so HideEditTextBox can remove the editor and show the text again.
        editingMessagePnl = messagePanel;
        editingOutlinedTextBlock = currentOutlinedTextBlock;
        editingMainPnl = textboxparentpnl;

        // Enter saves through the same steps as the Save button. Shift+Enter and Ctrl+Enter insert
        // a newline because AcceptsReturn is on, and Escape cancels.
        textBoxEdit.PreviewKeyDown += (s, ev) =>
        {
            if (ev.Key == Key.Enter && Keyboard.Modifiers != ModifierKeys.Shift && Keyboard.Modifiers != ModifierKeys.Control)
            {
                try
                {
                    CheckToken();
                    if (textBoxEdit.Text.Trim() != "" && !textBoxEdit.Text.Equals(currentOutlinedTextBlock.Text))
                    {
                        if (this.ws is {IsRunning: true})
                        {
                            this.ws.Send(ws.MeetingChanelEditRemark(currentOutlinedTextBlock.RemarkID,
                                textBoxEdit.Text, AppContext.Settings.RecordingSetting.Lang.GetSocketLang(),
                                messageSelected.WebSocketRemarkOrder?.Value));
                        }

                        var editedMessage = messageSelected.Clone();
                        editedMessage.Content = textBoxEdit.Text;
                        MessageStorage.Messages[messageIndex] = editedMessage;
                    }

                    HideEditTextBox();
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
                ev.Handled = true;
            }
            else if (ev.Key == Key.Escape)
            {
                HideEditTextBox();
            }
        };
        textBoxEdit.MouseEnter += (s, ev) =>
        {
            System.Windows.Input.Mouse.OverrideCursor = Cursors.IBeam;
        };
        textBoxEdit.MouseLeave += (s, ev) =>
        {
            System.Windows.Input.Mouse.OverrideCursor = Cursors.SizeAll;
        };
        textBoxEdit.Focus();

        #endregion
    }

    private void ReceiveHistoryRemarkUpdate(JObject data, bool isTranslation)
    {
        // Parses the payload under message.content.data. Updates in an unknown non-empty language
        // are dropped; an empty language passes through.
        var update = ReceivedRemarkUpdate.Parse(
            data.SelectToken("message.content.data") as JObject, isTranslation);
        if (update is null || update.Language is not ""
            && !ReceivedRemarkUpdate.IsKnownLanguage(update.Language))
        {
            return;
        }

        // Captured on the socket thread, so the UI-thread step can detect a meeting or user
        // switch.
        var requestedMeeting = this.meetingId;
        var requestedUser = AppContext.User;
        // Invoke blocks the socket callback until the UI thread has applied or parked the update.
        this.Dispatcher.Invoke(() =>
        {
            if (this.IsClosed || this.mIsDisposed || this.meetingId == "{***}" ||
                this.meetingId != requestedMeeting || !ReferenceEquals(AppContext.User, requestedUser))
            {
                return;
            }

            // Finds the last row with this remark id.
            DisplayMessage? message = PanelStreamMessageCollectionHelper.FindLastByRemarkId(
                MessageStorage.Messages, update.RemarkId);
            if (message is null)
            {
                // Keep the update until the matching message is merged.
                this.historyRemarkUpdates.Remember(update);
                return;
            }

            this.ApplyHistoryRemarkUpdate(message, update);
        });
    }

    private void ApplyHistoryRemarkUpdate(
        DisplayMessage message, ReceivedRemarkUpdate update)
    {
        // An update whose order does not resolve against this meeting and row is ignored. A
        // resolved order is stored on the row and recorded as the latest sequence.
        if (!update.TryResolveOrder(this.meetingId, message, out RemarkOrder? expectedOrder))
        {
            return;
        }
        if (expectedOrder is RemarkOrder order)
        {
            PanelStreamMessageCollectionHelper.SetRemarkOrder(
                MessageStorage.Messages, message, order);
            this.ObserveHistoryRemarkOrder(order);
        }

        // Works on a clone. Translation updates are not marked as edits.
        var edited = message.Clone();
        edited.EditRemark = !update.IsTranslation;
        edited.isGptEdit = update.IsGptEdit;
        var language = update.Language;
        // An update in the row's source language replaces its text. Otherwise it is accepted only
        // as a translation into the configured language: with source X and translation Y, Y is
        // accepted and X or any third language is ignored. An empty language counts as Y.
        if (update.EditsSource(message.RawLanguage))
        {
            edited.Content = update.Text;
            edited.RawContent = update.Text;
        }
        else
        {
            var recording = AppContext.Settings.RecordingSetting;
            var translationLanguage = (LangEnumes)recording.TranslationLang;
            if (language.Length == 0)
            {
                language = translationLanguage.GetSocketLang();
            }
            if (string.Equals(language, message.RawLanguage, StringComparison.OrdinalIgnoreCase) ||
                !recording.IsTranslationEnable ||
                !string.Equals(language, translationLanguage.GetSocketLang(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            edited.TranslateContent = update.Text;
            edited.RawTranslateLanguage = translationLanguage;
            edited.IsTranslationDisplayReady = true;
        }

        // SetDisplayEditMessage merges the changes into the live row found by remark id.
        SetDisplayEditMessage(edited);
    }

    private void MergeHistoryBoardMessages(IEnumerable<DisplayMessage> messages)
    {
        // Each historical row is merged by remark id, and then parked updates for that id and
        // language are replayed. The row is looked up again after each update, because applying
        // one replaces the collection entry.
        foreach (var historical in messages)
        {
            DisplayMessage displayed = PanelStreamMessageCollectionHelper.MergeHistoricalMessage(
                MessageStorage.Messages, historical, true);
            foreach (ReceivedRemarkUpdate update in historyRemarkUpdates.Take(
                historical.RemarkID, displayed.RawLanguage))
            {
                this.ApplyHistoryRemarkUpdate(displayed, update);
                displayed = PanelStreamMessageCollectionHelper.FindLastByRemarkId(
                    MessageStorage.Messages, historical.RemarkID)!;
            }
        }
        // After merging, rows are reordered, and the highest order number in this board's group is
        // recorded. For example, orders 3, 7 and 5 record 7.
        PanelStreamMessageCollectionHelper.ReorderMessages(MessageStorage.Messages);
        string group = this.GetHistorySequenceGroup();
        var latest = MessageStorage.Messages
            .Select(message => message.WebSocketRemarkOrder)
            .Where(order => order?.Group == group)
            .MaxBy(order => order?.Number);
        if (latest is RemarkOrder latestOrder) this.ObserveHistoryRemarkOrder(latestOrder);
    }

    /// <summary>
    /// Group key built from the meeting id, a fixed middle part and the signed-in user code; only
    /// orders in this group are recorded.
    /// </summary>
    private string GetHistorySequenceGroup() =>
        $"{this.meetingId}_3_{AppContext.User?.UserCode}";

    /// <summary> Record the latest remark order of this history board.
    /// </summary>
    private void ObserveHistoryRemarkOrder(RemarkOrder order)
    {
        // Orders from other groups are ignored. Storage errors are logged, and any other exception
        // propagates.
        if (order.Group != this.GetHistorySequenceGroup()) return;
        try
        {
            InfrastructureStorage.RemarkSequenceStore.OpenDefault().Observe(order.Group, order.Number);
        }
        catch (Exception ex) when (InfrastructureStorage.RemarkSequenceStore.IsStorageError(ex))
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary> Set participants background within the meeting scene.
    /// </summary> 
    private void SetParticipantsBackground()
    {
        // Participants other than the current user take palette colours in order, and from the
        // last slot on everyone reuses it. For example, with 4 colours the fourth and later all
        // get Colors[3]. The signed-in user always gets one fixed colour.
        int i = 0, colorArrLength = AppConfig.Colors.Length - 1;
        foreach (var p in participants)
        {
            if (i >= colorArrLength)
            {
                i = colorArrLength;
            }

            if (AppContext.User!.UserCode != p.user_code)
            {
                p.background = AppConfig.Colors[i];
                i++;
            }
            else
            {
                p.background = "#9adf60";
            }
        }
    }

    /// <summary> Add history board message.
    /// </summary>
    public void SetDisplayMessage(DisplayMessage data)
    {
        // Null messages and messages with empty content are ignored.
        if (data is null) return;
        if (data.Content?.Length > 0)
        {
            this.ApplyHistoryMessageColor(data);

            // Hidden name for the support account.
            if (data.UserCode.Equals("HAKEG1"))
            {
                data.UserName = "サポート";
            }

            // Recording rows get a trailing ellipsis and are cut at 800 characters. For example, a
            // 900-character recording text becomes its first 800 characters plus the ellipsis. The
            // length test ignores the keyboard marker sequence.
            data.Content = data.Status == MessageStatusEnum.Recording
                ? (data.Content.Replace("⌨\uFE0F", "").Length <= 800
                    ? data.Content + "..."
                    : data.Content[..800] + "...")
                : data.Content;
            var participant = participants.FirstOrDefault(x => x.user_code == data.UserCode);
            if (participant != null && participant.avatar != null)
            {
                data.Avatar = participant.avatar;
            }

            // Finds the last still-recording row from the same user. The lookup runs before
            // switching to the UI thread.
            var index = MessageStorage.Messages.IndexOf(MessageStorage.Messages
                .Where(x => x.UserCode == data.UserCode && x.Status == MessageStatusEnum.Recording)
                .LastOrDefault());

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (index != -1)
                {
                    // A recording update shorter than the text already shown is discarded, so
                    // partial text never shrinks. Otherwise the row is replaced and keeps its
                    // original time.
                    if (data.Status == MessageStatusEnum.Recording &&
                        MessageStorage.Messages[index].Content.Length > data.Content.Length)
                    {
                        return;
                    }

                    data.DateTime = MessageStorage.Messages[index].DateTime;
                    MessageStorage.Messages[index] = data;
                }
                else
                {
                    // With no recording row from this user, the message becomes a new row at the
                    // end.
                    MessageStorage.Messages.Add(data);
                }

                if (MessageStorage.Messages.Count > 0)
                {
                    lvMessages.SelectedIndex = lvMessages.Items.Count - 1;
                    lvMessages.FindScrollViewer()?.ScrollToBottom();
                }
            });
        }
    }

    public void SetDisplayEditMessage(DisplayMessage data)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                // Looks up the last row with this remark id; an unknown id does nothing.
                int index = PanelStreamMessageCollectionHelper.IndexOfLastByRemarkId(
                    MessageStorage.Messages, data.RemarkID);
                if (index != -1)
                {
                    var v = new DisplayMessage();
                    v = MessageStorage.Messages[index].Clone();
                    // Edit colouring applies only to edits that are neither translations nor
                    // isGptEdit, and only when not disabled. It keeps the current display values
                    // as the edit base; otherwise the base values are cleared.
                    bool applyEditColor = data.EditRemark &&
                        !data.isGptEdit && !AppContext.Settings.StreammingPanelProperties.IsDisableEditColor;
                    if (applyEditColor)
                    {
                        v.EditBaseValue = v.DisplayValue;
                        v.EditBaseValueFirst = v.DisplayValueFirst;
                        v.EditBaseValueSecond = v.DisplayValueSecond;
                    }
                    else
                    {
                        v.EditBaseValue = null;
                        v.EditBaseValueFirst = null;
                        v.EditBaseValueSecond = null;
                    }

                    // Empty fields in the update keep the row's existing text or translation, so a
                    // translation update does not wipe the source text.
                    if (!string.IsNullOrEmpty(data.Content))
                    {
                        v.Content = data.Content;
                        v.RawContent = data.RawContent;
                    }

                    if (!string.IsNullOrEmpty(data.TranslateContent))
                    {
                        v.TranslateContent = data.TranslateContent;
                        v.RawTranslateLanguage = data.RawTranslateLanguage;
                        v.IsTranslationDisplayReady = data.IsTranslationDisplayReady;
                    }

                    v.isGptEdit = data.isGptEdit;
                    v.EditRemark = applyEditColor;
                    v.RemarkID = data.RemarkID;
                    // Replacing the entry instead of mutating it raises a collection change, so
                    // the row redraws.
                    MessageStorage.Messages[index] = v;
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        });
    }

    /// <summary> Alert the meeting is finished
    /// </summary>
    public void ShowAlertMeetingFinished()
    {
        // Shown only while the panel is visible and not disposed; every call creates a new alert.
        if (this.IsVisible && !this.mIsDisposed)
        {
            cWarningMsg = new CMeetingFinishedMsg(this);
            cWarningMsg.Show();
        }
    }

    /// <summary> Forced to exit the meeting
    /// </summary>
    private void ForceLeaving(object sender, EventArgs e)
    {
        // Closes the alert, hides the panel and asks the main window to reload its current list.
        cWarningMsg.Close();
        this.ClosePanel();

        this.mainWindow.ReloadCurrentPageListScreen();
    }

    /// <summary> edit message content - debug mod
    /// </summary>
    /// <param name="data"></param>
    private void messageContentTypeEditDebug(dynamic data)
    {
        try
        {
            var contentData = data["message"]["content"]["data"]; // data type with break line, text, id, speeched_at

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Only type 4 removes the remark locally; other types are ignored.
                if (contentData["type"].ToString() == "4")
                {
                    var remarkId = (int)contentData["id"];
                    this.ClearMessageSelected(remarkId);
                }
            });
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    public void ClearMessageSelected(int remarkId)
    {
        // Removes rows with this remark id from the shared collection.
        PanelStreamMessageCollectionHelper.RemoveByRemarkId(MessageStorage.Messages, remarkId);
    }

    /// <summary> unsubscribe websocket
    /// </summary>
    private void UnsubscribeWebsocket()
    {
        // The leave message is sent only on a running socket; otherwise nothing happens.
        if (this.ws is {IsRunning: true})
        {
            this.ws.Send(ws.DisconnectMeeting());
        }
    }

    /// <summary> speakers edit button click event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ClickEdit(object sender, RoutedEventArgs e)
    {
        // A new editor is created on every click and receives labelMap itself; the field holds the
        // newest editor.
        cEditSpeakerList = new CEditSpeakerListHistory(this, true, labelMap);
        cEditSpeakerList.Show();
    }

    /// <summary> speakers edit validation
    /// </summary>
    /// <param name="beforeLabel"></param>
    /// <param name="editedLabel"></param>
    /// <param name="remarkID"></param>
    public void EditDiarization(string beforeLabel, string editedLabel, string remarkID = "")
    {
        // The meeting id is captured so the server calls use the meeting that was open when the
        // edit started.
        var tmpMeetingId = this.meetingId;

        // Empty or unchanged labels do nothing.
        if (beforeLabel != "" && editedLabel != "" && beforeLabel != editedLabel)
        {
            BackgroundThreadHelper.Start(() =>
            {
                try
                {
                    // An empty remarkID renames the label across the whole meeting; otherwise only
                    // that one remark changes.
                    if (remarkID == "")
                    {
                        // label select single meeting alter
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Repoints the first map key whose value is the old label. Rows with a
                            // non-empty OriginalLabel whose current label is the old one are then
                            // replaced by relabelled clones.
                            var key = labelMap.FirstOrDefault(kvp => kvp.Value == beforeLabel).Key;
                            labelMap[key] = editedLabel;

                            for (int i = 0; i < MessageStorage.Messages.Count(); i++)
                            {
                                var v = MessageStorage.Messages[i].Clone();
                                if (v.OriginalLabel != "" && v.Label == beforeLabel)
                                {
                                    v.Label = editedLabel;
                                    MessageStorage.Messages[i] = v;
                                }
                            }
                        });

                        // The full remark list is fetched to collect the ids that still carry the
                        // old label on the server.
                        var headerTokens = AuthenticatedRequestHeaders.Create(AppContext.User);

                        var result = this.mainWindow.ApiContext.GetRemarkListCommonVersion.PostWithHeaderCall(
                            headerTokens,
                            "\"id\":{0},\"page\":{1}",
                            tmpMeetingId.ToInt(), (-1));

                        if (result.StatusCode is HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            PopupHelper.ShowProxyAuthenticationRequiredMessage();
                            return;
                        }

                        if (result.StatusCode is not HttpStatusCode.OK)
                        {
                            ClsLog.Error(result.StatusCode);
                            string mess = MessageDefault.CommonMessage;
                            if (MessageDefault.ResponseMessages.Contains(result.Message))
                            {
                                mess = result.Message;
                            }

                            // Call UI thread
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                PopupHelper.ShowMessage(mess);
                            }));
                            return;
                        }

                        var databox = result.Data;
                        List<GetRemarkListModel.Message> messages = databox.data;
                        if (messages.Count() != 0)
                        {
                            List<GetRemarkListModel.Message> messageInfo = messages.FindAll(it =>
                                it.diarization == beforeLabel);

                            if (messageInfo.Count != 0)
                            {
                                // call API
                                var diarization_IDs = "[";
                                // Builds a JSON array text of ids; for example, remarks 12 and 15
                                // give [12,15].
                                messageInfo.ForEach(v => { diarization_IDs += v.id.ToString() + ","; });
                                diarization_IDs = diarization_IDs.TrimEnd(',');
                                diarization_IDs += "]";

                                headerTokens = AuthenticatedRequestHeaders.Create(AppContext.User);
                                // Only a proxy-authentication status from the update gets a popup.
                                var query =
                                    MainWindow.Instance.ApiContext.EditDiarization.PostWithHeaderCall(headerTokens,
                                        "\"meeting_id\":\"{0}\",\"remark_ids\":{1},\"diarization_label\":\"{2}\"",
                                        tmpMeetingId, diarization_IDs, editedLabel);
                                if (query.StatusCode is HttpStatusCode.ProxyAuthenticationRequired)
                                {
                                    PopupHelper.ShowProxyAuthenticationRequiredMessage();
                                }
                            }
                        }
                    }
                    else
                    {
                        // The single remark is relabelled locally only if it still shows the old
                        // label.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            int index = PanelStreamMessageCollectionHelper.IndexOfLastByRemarkId(MessageStorage.Messages,
                                remarkID.ToInt()
                            );

                            if (index != -1)
                            {
                                var v = MessageStorage.Messages[index].Clone();
                                if (v.OriginalLabel != "" && v.Label == beforeLabel)
                                {
                                    v.Label = editedLabel;
                                    MessageStorage.Messages[index] = v;
                                }
                            }
                        });

                        // Sends a one-element array; for example, remark 12 gives [12].
                        var diarization_IDs = "[";
                        diarization_IDs += remarkID;
                        diarization_IDs += "]";
                        var headerTokens = AuthenticatedRequestHeaders.Create(AppContext.User);
                        var query = MainWindow.Instance.ApiContext.EditDiarization.PostWithHeaderCall(headerTokens,
                            "\"meeting_id\":\"{0}\",\"remark_ids\":{1},\"diarization_label\":\"{2}\"",
                            tmpMeetingId, diarization_IDs, editedLabel);
                        if (query.StatusCode is HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            PopupHelper.ShowProxyAuthenticationRequiredMessage();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            });
        }
    }

    /// <summary> Hide messages.
    /// </summary>
    public void ClearMessagesOnly()
    {
        // Guarded for a collection that has not been created yet.
        if (MessageStorage.Messages != null)
        {
            MessageStorage.Messages.Clear();
        }
    }

    /// <summary> hide edit textbox
    /// </summary>
    private void HideEditTextBox()
    {
        // Removes the editor from the row's panel, shows the text again and clears editingMainPnl,
        // which ClickEditMessage checks to see whether an editor is open.
        editingMessagePnl.Children.Remove(editingMainPnl);
        editingOutlinedTextBlock.Visibility = Visibility.Visible;
        editingMainPnl = null;
    }

    /// <summary> Check refresh token.
    /// </summary>
    private void CheckToken()
    {
        // Opens the main window's timeout alert when the token check fails.
        if (!TokenEx.CheckToken(this.mainWindow.ApiContext, false))
        {
            this.mainWindow.OpenAlertTimeout();
            return;
        }
    }

    /// <summary> Init client web socket service
    /// </summary>
    /// <param name="meetingId">meeting's ID</param>
    /// <param name="userCode">user's comment ID</param>
    public void InitWebsocket(string meetingId, string userCode)
    {
        // Any running socket is stopped before the new one is built.
        DisconnectWebsocket();
        var previous = this.ws;

        // The URL depends on schema version, the secure-socket flag, meeting and user.
        string url = ZalreLia.Services.Networking.MeetingWebSocketUrlResolver.Resolve(AppContext.User!.Version,
            AppContext.User.isUseWSHttps, meetingId, userCode);

        try
        {
            // The URL is stored before the client is created so error callbacks can pass it on. If
            // the factory throws, ws keeps its old value and nothing starts.
            currentWebSocketUrl = url;
            this.ws = ZalreLia.Network.Clients.MeetingWebSocketClientFactory.Create(url,
                this.OnMessage, this.OnReconnected, this.OnDisconnected, this.OnError);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return;
        }

        if (previous is not null && !ReferenceEquals(previous, this.ws)) TryCloseHistoryResource(previous.Dispose);
        this.ws.Start();
    }

    /// <summary> receive server websocket server messages
    /// </summary>
    /// <param name="e"></param>
    private void OnMessage(ResponseMessage e)
    {
        try
        {
            // Every frame is parsed as JSON and control frames are dropped. Only three content
            // types are handled: edits, translations and the debug remove.
            JObject data = JObject.Parse(e.Text);
            if (ZalreLia.Services.Networking.WebSocketControlMessageFilter.IsControlMessage(data))
            {
                return;
            }

            switch ((string) data.SelectToken("message.content.type"))
            {
                case "edit_remark":
                    this.ReceiveHistoryRemarkUpdate(data, false);
                    break;
                case "put_translated_remark":
                    this.ReceiveHistoryRemarkUpdate(data, true);
                    break;
                case "edit_debug":
                    this.messageContentTypeEditDebug(data);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Parse and handling errors go through the socket error path and are logged; the
            // socket keeps running.
            this.WebsocketHandleError(ex);
            ClsLog.Error(ex);
        }
    }

    private void OnReconnected(ReconnectionInfo info)
    {
        // Reconnection info goes to the helper with two callbacks: Open, which acts only while the
        // panel is hidden, and an error popup queued on the UI thread.
        ZalreLia.UI.Shared.MeetingWebSocketLifecycleHelper.HandleReconnected(info,
            Open,
            () => Application.Current.Dispatcher.InvokeAsync(()=> this.mainWindow.ShowWebsocketOnCloseErrorMessage(info.Type.ToString())));
    }

    private void OnDisconnected(DisconnectionInfo info)
    {
        // Disconnects go to the helper with the current URL; any popup is queued with InvokeAsync,
        // so the socket thread does not wait on the UI.
        MeetingWebSocketLifecycleHelper.HandleDisconnected(info,
            currentWebSocketUrl,
            detail => Application.Current.Dispatcher.InvokeAsync(()=> this.mainWindow.ShowWebsocketOnCloseErrorMessage(detail)));
    }

    private void OnError(Exception ex)
    {
        // Socket errors go to the same helper with their own prefix; the popup is queued on the UI
        // thread.
        MeetingWebSocketLifecycleHelper.HandleError(ex, currentWebSocketUrl,
            "ws.OnError Error : ",
            message => Application.Current.Dispatcher.InvokeAsync(()=> this.mainWindow.ShowWebsocketOnErrorMessage(message)));
    }

    /// <summary> security and error handling
    /// </summary>
    public void WebsocketHandleError(Exception ex)
    {
        // Used by local catch blocks so their errors reach the same popup path as socket errors.
        MeetingWebSocketLifecycleHelper.HandleError(ex, currentWebSocketUrl, "Websocket Error : ",
            message => Application.Current.Dispatcher.InvokeAsync(()=> this.mainWindow.ShowWebsocketOnErrorMessage(message)));
    }

    /// <summary> disconnect websocket service
    /// </summary>
    public void DisconnectWebsocket()
    {
        try
        {
            // Stopping is skipped when the socket is not running.
            if (ws is {IsRunning: true})
            {
                // Active leave.
                this.ws.Stop(WebSocketCloseStatus.NormalClosure, "");
            }
        }
        catch (Exception ex)
        {
            this.WebsocketHandleError(ex);
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// Refresh border display after receiving a board settings message.
    /// </summary>
    private void RefreshParentBorder()
    {
        // Same border rule as UpdateUI, rerun after a mouse-up on the header and on mouse leave so
        // the border matches the current settings.
        if (AppContext.Settings.StreammingPanelProperties.AllowMultiColor)
        {
            Border.BorderBrush = AppContext.Settings.StreammingPanelProperties.AllowBgDarkColor
                ? Brushes.Black
                : Brushes.White;
        }
        else
        {
            Border.BorderBrush = AppContext.Settings.StreammingPanelProperties.BackgroundBrush;
        }
    }

    #endregion

    #region event handler

    private void EnterBtnMouse(object sender, MouseEventArgs e)
    {
        // Arrow over controls and the move cursor elsewhere; WindowMouseDown starts a drag only
        // while the move cursor is set.
        System.Windows.Input.Mouse.OverrideCursor = Cursors.Arrow;
    }

    private void LeaveBtnMouse(object sender, MouseEventArgs e)
    {
        System.Windows.Input.Mouse.OverrideCursor = Cursors.SizeAll;
    }

    /// <summary> Setting TopMost property
    /// </summary>
    public void TopMostFalse()
    {
        // Acts on the registered Instance rather than directly on this object.
        if (Instance != null)
        {
            Instance.Topmost = false;
        }
    }

    /// <summary> Reset TopMost of current active panel
    /// </summary>
    public void TopMostFallBack()
    {
        ChildWindowActivationHelper.RestoreTopmost(Instance, CurrentTopMostState);
    }

    /// <summary> call when network events 
    /// </summary>
    /// <param name="IsAvailable"></param>
    public void NetworkAvailabilityChange(bool IsAvailable)
    {
    }

    /// <summary> panel forced termination
    /// </summary>
    public void PanelForcedTermination()
    {
        // Errors while hiding are logged instead of thrown.
        try
        {
            this.ClosePanel();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary> display default location
    /// </summary>
    public void DefaultLocation()
    {
        // Writes the default size and position into the window. SetState then applies the saved
        // size and position from Settings.Size.
        this.Height = AppContext.Settings.DefaultSize.Height;
        this.Width = AppContext.Settings.DefaultSize.Width;
        this.Left = AppContext.Settings.DefaultSize.Left;
        this.Top = AppContext.Settings.DefaultSize.Top;

        this.SetState();
        this.UpdateLayout();
    }

    /// <summary> save panel position
    /// </summary>
    private void SaveState()
    {
        // Stores the border's actual height rather than the window height, together with width and
        // position, and saves the settings on every call.
        AppContext.Settings.Size.Height = this.Border.ActualHeight;
        AppContext.Settings.Size.Width = this.Width;
        AppContext.Settings.Size.Left = this.Left;
        AppContext.Settings.Size.Top = this.Top;
        AppContext.SaveSettings();
    }

    /// <summary> load and set panel position,
    /// If cannot load setting use default
    /// </summary>
    private void SetState()
    {
        double topThreshold = 30; // 上方移動的閾值
        double leftThreshold = 30; // 左方移動的閾值
        double actualHeight = AppContext.Settings.Size.Height;
        double actualWidth = AppContext.Settings.Size.Width;
        // If the saved top and left are both 30 or less, the panel is centred on the main window;
        // otherwise the saved position is used. For example, a main window at left 100
        // and width 1200 with a panel width of 400 gives left 100 + 400 = 500. A maximised main
        // window counts its left as 0.
        if (AppContext.Settings.Size.Top <= topThreshold && AppContext.Settings.Size.Left <= leftThreshold)
        {
            this.Left = (this.mainWindow.WindowState == WindowState.Maximized
                ? 0
                : this.mainWindow.Left) + (this.mainWindow.ActualWidth - actualWidth) / 2;
            this.Top = (this.mainWindow.WindowState == WindowState.Maximized
                ? 0
                : this.mainWindow.Top) + (this.mainWindow.ActualHeight - actualHeight) / 2;
        }
        else
        {
            this.Left = AppContext.Settings.Size.Left;
            this.Top = AppContext.Settings.Size.Top;
        }

        Height = actualHeight;
        Width = actualWidth;
    }

    /// <summary> modify panel size
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ChangeWindowSize(object sender, SizeChangedEventArgs e)
    {
        // scroll to bottom
        if (MessageStorage.Messages.Count > 0)
        {
            // Keeps the latest row in view after a resize.
            lvMessages.SelectedIndex = lvMessages.Items.Count - 1;
            lvMessages.FindScrollViewer()?.ScrollToBottom();
        }

        MeetingName.Width = MeetingNameGrid.ActualWidth;
        // Every size change is saved.
        this.SaveState();

        #region adjust historical message image size

        // Realised rows whose image has a source and a height are resized to the window width
        // minus 20 and a third of the saved height. Rows without a container are skipped.
        foreach (var item in lvMessages.Items)
        {
            try
            {
                ListViewItem? container = lvMessages.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                if (container is not null)
                {
                    if (container.GetChildOfType<System.Windows.Controls.Image>() is
                        {ActualHeight: > 0.0, Source: not null } image)
                    {
                        image.MaxWidth = this.Width - 20;
                        image.Height = AppContext.Settings.Size.Height / 3;
                    }
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        #endregion
    }

    /// <summary> mouse down 
    /// </summary>
    private void WindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on text boxes, images, icon paths and helper text are left alone.
        if (sender.ToString()!.Equals("ZalreLia.PanelHistory"))
        {
            var panelType = e.OriginalSource.GetType().Name;
            if (panelType.Equals("TextBoxView"))
            {
                return;
            }

            if (panelType.Equals("Image"))
            {
                return;
            }

            if (panelType.Equals("Path"))
            {
                return;
            }

            if (panelType.Equals("TextBlock") && ((TextBlock) e.OriginalSource).Name.Equals("HelperTextTextBlock"))
            {
                return;
            }

            // A left click anywhere in a row whose image has no source and zero height opens the
            // shared message editor for that remark, creating it on first use. The row is found
            // by climbing from the clicked element to the stack panel named PanelDisplayMessage;
            // clicks inside the open inline editor are left to it.
            DependencyObject? row = e.OriginalSource as DependencyObject;
            while (row != null && row is not StackPanel { Name: "PanelDisplayMessage" })
            {
                if (ReferenceEquals(row, editingMainPnl)) return;
                row = VisualTreeHelper.GetParent(row);
            }

            if (e.ChangedButton == MouseButton.Left && row is StackPanel rowPanel)
            {
                UIElementCollection itemParent = rowPanel.Children;
                System.Windows.Controls.Image image = (System.Windows.Controls.Image) itemParent[0];
                OutlinedTextBlock textbox = (OutlinedTextBlock) itemParent[1];
                if (image.Source == null && image.Height == 0)
                {
                    if (this.cEditingMessage == null)
                    {
                        this.cEditingMessage = new CEditingMessageHistory(this, true);
                        this.cEditingMessage.ws = this.ws;
                        this.cEditingMessage.remarkId = textbox.RemarkID;
                        this.cEditingMessage.ShowSetting();
                    }
                    else
                    {
                        this.cEditingMessage.ws = this.ws;
                        this.cEditingMessage.remarkId = textbox.RemarkID;
                        this.cEditingMessage.ShowSetting();
                    }
                }
            }
        }
    }

    public bool GetEditPlaying()
    {
        // False when no editor exists yet.
        if (this.cEditingMessage == null)
        {
            return false;
        }

        return this.cEditingMessage.isPlaying;
    }
    
    /// <summary> mouse down 
    /// </summary>
    private void WindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // sender is "ZalreLia.PanelHistory"
        if (e.ChangedButton == MouseButton.Left && Mouse.OverrideCursor.Equals(Cursors.SizeAll))
        {
            // Dragging starts only while the move cursor is set, which is the case away from
            // buttons. The position is saved once DragMove returns on mouse release.
            this.DragMove(); // move
            this.SaveState(); // save

            // MouseLeftButtonUp action
            this.RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
            {
                RoutedEvent = MouseLeftButtonUpEvent
            });
        }
    }

    /// <summary> refresh background when mouse up 
    /// </summary>
    private void WindowPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        this.RefreshParentBorder();
    }

    /// <summary>
    /// Refresh border after mouse leaves
    /// </summary>
    private void WindowMouseLeave(object sender, MouseEventArgs e)
    {
        this.RefreshParentBorder();
        // Leaving resets the cursor to an arrow; entering sets the move cursor again.
        System.Windows.Input.Mouse.OverrideCursor = Cursors.Arrow;
    }

    private void WindowMouseEnter(object sender, MouseEventArgs e)
    {
        System.Windows.Input.Mouse.OverrideCursor = Cursors.SizeAll;
    }

    /// <summary> panel window state change
    /// </summary>
    private void WindowStateChanged(object sender, EventArgs e)
    {
        // Maximising is undone at once, so the panel stays a normal floating window.
        if ((sender as PanelHistory)!.WindowState == WindowState.Maximized)
        {
            (sender as PanelHistory)!.WindowState = WindowState.Normal;
        }
    }

    /// <summary> activate when panel active
    /// </summary>
    private void ActivatedStreamingPanel(Object sender, EventArgs e)
    {
        // Activation is handed to ChildWindowActivationHelper.ActivateFirstVisible together with
        // this panel.
        this.ChildWindowActivate();
    }

    #endregion

    private void ChildWindowActivate()
    {
        ChildWindowActivationHelper.ActivateFirstVisible(this);
    }
}
