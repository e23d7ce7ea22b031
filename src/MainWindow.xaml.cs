/*
 * The main window the start hands on to after login. Init builds the session for AppContext.User:
 * an ApiContext for the user's schema, the sidebar pages (meeting list Full or Lite, history,
 * reception control, mixer, multi-window, dictionary, notices, tool center, settings, logout) and,
 * in reception mode, the transparent conversation board on a fresh meeting. Pages are created on
 * first use and kept until logout. The window owns the primary caption board, the secondary boards
 * (StandardPanelWindowCoordinator) and the history board, and forwards board settings to the
 * primary board through the ITranscriptionBoard* interfaces. The package update notice stands above
 * the pages, and a corporate user whose terms consent is out of date (PolicyConsentService) is asked
 * for it by CCheckNewTerms when the window shows. Closing asks CMainWindowCloseDialog
 * whether to stay in the tray or exit, unless a remembered choice exists. A logout, a session
 * expiry or a deleted account ends the session and raises MainWindowCompleted with IsExit false,
 * so App shows the login window again.
 */
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using ZalreLia.Audio.Mixer;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Features.TransparentConversation.Lifecycle;
using ZalreLia.Features.TransparentConversation.Meetings;
using ZalreLia.Features.TransparentConversation.Presentation;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Policies;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Networking;
using ZalreLia.UI.MultiWindow;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;
using ZalreLia.UI.ToolCenter;

namespace ZalreLia;

public partial class MainWindow : CWindowBase, IDisposable
{
    /// <summary>
    /// Set by the constructor and cleared by Dispose, but only while it still refers to this
    /// window, so a newer window's registration is never removed.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Raised by Logout after the session is released and the user info is cleared; IsExit is false
    /// at that point, which tells App to show the login window again.
    /// </summary>
    public event EventHandler? MainWindowCompleted;
    /// <summary>
    /// Raised every time the window becomes visible, before any pending terms check runs.
    /// </summary>
    public event EventHandler? MainWindowDisplaySuccess;
    /// <summary>
    /// Raised when the primary board is created in EnsurePrimaryPanel and when ReleaseSession drops
    /// it, so listeners read TransparentConversationDisplay again.
    /// </summary>
    public event EventHandler? TransparentConversationDisplayChanged;

    /// <summary>True once the user chose to exit; App then shuts down instead of showing Login.</summary>
    public bool IsExit { get; private set; }

    /// <summary>
    /// Holds null until Init runs; each Init replaces it with a context for the signed-in user's
    /// schema version.
    /// </summary>
    public ApiContext ApiContext { get; private set; } = null!;

    /// <summary>
    /// The history board is created by the first OpenHistoryPanel and outlives sessions:
    /// ReleaseSession only ends its meeting, and only Dispose disposes it.
    /// </summary>
    public PanelHistory? ph;

    /// <summary>Language pair last accepted by the server for this user.</summary>
    public string LinesLanguage { get; set; } = string.Empty;
    /// <summary>
    /// Second half of the language pair; this class only stores it and does not read it.
    /// </summary>
    public string LinesSecondLanguage { get; set; } = string.Empty;

    /// <summary>
    /// Tracks the secondary caption boards only; the primary board is kept apart in primaryPanel.
    /// </summary>
    private readonly StandardPanelWindowCoordinator streamingPanels = new();
    /// <summary>
    /// Page cache keyed by screen name, filled lazily by GetPage and emptied, after disposing each
    /// page, by ReleaseSession.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> pages = new();
    /// <summary>
    /// Sidebar items built for pinned tools, each with the drag controller that must be disposed
    /// when the item is removed.
    /// </summary>
    private readonly List<(NavigationViewItem Item, ToolShortcutDragController Drag)> shortcutItems = new();
    private readonly ServiceResponseFlyoutController serviceResponseFlyout;
    /// <summary>
    /// Ticks once a second while the service response panel is pinned open; the flyout's Closed
    /// handler stops it.
    /// </summary>
    private readonly DispatcherTimer serviceResponseTimer;
    private PanelStream? primaryPanel;
    /// <summary>
    /// Exists only in reception mode; while set, network changes reach the primary board through it
    /// instead of directly.
    /// </summary>
    private TransparentConversationEnvironmentCoordinator? environmentCoordinator;
    /// <summary>
    /// Non-null from Init until ReleaseSession, so Init uses it to detect a session that was never
    /// released.
    /// </summary>
    private ToolShortcuts? shortcuts;
    /// <summary>
    /// At most one WebSocket warning window is tracked; showing a new one closes the previous one.
    /// </summary>
    private CWarningMsg? webSocketWarning;
    /// <summary>
    /// Non-null only while a manual response test runs; a second request cancels that test instead
    /// of starting another.
    /// </summary>
    private CancellationTokenSource? serviceResponseTest;
    private string currentScreen = string.Empty;
    /// <summary>
    /// 1 means idle; see appState for the other values.
    /// </summary>
    private int currentAppState = 1;
    /// <summary>
    /// Guards against a second session-expiry message while one is being shown.
    /// </summary>
    private bool isAlertTimeoutOpen;
    private bool isCloseDialogOpen;
    /// <summary>
    /// Set by Init for a corporate user whose terms consent is out of date, and consumed the next
    /// time the window becomes visible.
    /// </summary>
    private bool termsCheckPending;
    /// <summary>
    /// True while the terms dialog is shown; MainWindow_Closing then exits the application instead
    /// of asking about the tray.
    /// </summary>
    private bool isTermsDialogOpen;
    private bool disposed;

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;
        // Each navigation item carries its screen name in Tag; NavigationItem_Click reads it and
        // Navigate matches menu items against it to set the highlight.
        ChannelItem.Tag = ScreenNameDefine.ChannelScreen;
        HistoryItem.Tag = ScreenNameDefine.HistoryScreen;
        RecognitionControlItem.Tag = ScreenNameDefine.RecognitionControlScreen;
        MixerItem.Tag = ScreenNameDefine.MixerScreen;
        MultiWindowItem.Tag = ScreenNameDefine.MultiWindowScreen;
        DictionaryItem.Tag = ScreenNameDefine.DictionaryScreen;
        NoticeItem.Tag = ScreenNameDefine.NoticeScreen;
        ToolCenterItem.Tag = ScreenNameDefine.ToolCenterScreen;
        SettingItem.Tag = ScreenNameDefine.SettingScreen;
        LogoutItem.Tag = ScreenNameDefine.LogoutScreen;
        // The flyout hangs off the tool center item and calls RefreshServiceResponse to fill its
        // figures.
        serviceResponseFlyout = new ServiceResponseFlyoutController(RootGrid, ToolCenterItem, MainNavigation,
            ServiceResponsePanel, this, RefreshServiceResponse, false);
        serviceResponseTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        serviceResponseTimer.Tick += (_, _) => RefreshServiceResponse();
        // Closing the flyout stops both the refresh timer and the shared monitor, so measurement
        // runs only while the panel is open.
        serviceResponseFlyout.Closed += (_, _) =>
        {
            serviceResponseTimer.Stop();
            ServiceResponseMonitor.Shared.SetEnabled(false);
        };
        ServiceResponse.ManualTestRequested += ServiceResponse_ManualTestRequested;
        // NetworkChange is a static event, so this subscription keeps the window reachable until
        // Dispose removes it.
        NetworkChange.NetworkAvailabilityChanged += MainNetworkAvailabilityChanged;
    }

    #region Lifecycle

    /// <summary>
    /// Builds the session for the logged-in user. Called by App after every successful login.
    /// </summary>
    public void Init(bool isConfirmVersionUp)
    {
        // App calls Init only after a successful login, so the user is expected to be set here.
        var user = AppContext.User!;
        // Shortcuts left over from a previous Init mean its session was never released; its boards
        // and pages are closed before building the new one.
        if (shortcuts != null)
        {
            ReleaseSession();
        }

        IsExit = false;
        ApiContext = new ApiContext(user.Version);
        // Written to the field, not through appState, so resetting to idle posts nothing to the
        // server.
        currentAppState = 1;
        // Tool shortcuts are kept in the ToolCenter settings; changes are saved through
        // AppContext.SaveSettings and save errors are only logged.
        shortcuts = new ToolShortcuts(AppContext.Settings.ToolCenter, AppContext.SaveSettings, ex => ClsLog.Error(ex));
        shortcuts.Changed += Shortcuts_Changed;

        bool reception = ApplicationModePolicy.IsActive(user, ApplicationStartupMode.Reception);
        bool mixer = ApplicationModePolicy.IsActive(user, ApplicationStartupMode.Mixer);
        // The meeting list label is looked up by the edition's enum name, falling back to the
        // generic meeting list text when the edition has no entry.
        ChannelItem.Content = MenuDefine.ItemMenu.TryGetValue(user.Version.ToString(), out var channelLabel) ? channelLabel : Properties.Resources.MeetingList;
        HistoryItem.Content = Properties.Resources.MeetingHistory;
        RecognitionControlItem.Content = ApplicationModeText.Reception;
        MixerItem.Content = ApplicationModeText.Mixer;
        MultiWindowItem.Content = Properties.Resources.MultiWindow;
        DictionaryItem.Content = Properties.Resources.DictionaryList;
        ToolCenterItem.Content = ToolCenterText.Title;
        SettingItem.Content = Properties.Resources.Setting;
        LogoutItem.Content = Properties.Resources.Logout;
        // Reception mode hides the meeting list, history and multi-window items and shows
        // reception control in their place; the mixer item depends only on mixer mode.
        ChannelItem.Visibility = HistoryItem.Visibility = MultiWindowItem.Visibility = reception ? Visibility.Collapsed : Visibility.Visible;
        RecognitionControlItem.Visibility = reception ? Visibility.Visible : Visibility.Collapsed;
        MixerItem.Visibility = mixer ? Visibility.Visible : Visibility.Collapsed;
        RefreshShortcutItems();
        NotificationCount();
        // Only corporate editions are checked; the dialog itself waits for the window to become
        // visible.
        termsCheckPending = ApplicationModePolicy.IsCorporateVersion(user.Version)
            && PolicyConsentService.NeedsConsent(AppContext.Settings, PolicyDocumentType.TermsCorporate);

        // Navigating first creates and caches the reception page, which the environment
        // coordinator built in StartReceptionAsync looks up in the page cache.
        Navigate(reception ? ScreenNameDefine.RecognitionControlScreen : ScreenNameDefine.ChannelScreen);
        if (reception)
        {
            // Not awaited; StartReceptionAsync catches and logs its own failures.
            _ = StartReceptionAsync(user);
        }

        if (isConfirmVersionUp)
        {
            // Runs on the thread pool without being awaited, so any exception is logged here
            // instead of being lost.
            Task.Run(() =>
            {
                try
                {
                    Login.VersionUpNotice();
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            });
        }
    }

    /// <summary>
    /// Ends the session without logging out; used when the login that would reuse this window is
    /// refused.
    /// </summary>
    public void Destroy()
    {
        ReleaseSession();
        Hide();
    }

    public void Dispose()
    {
        // A second Dispose returns at once, so the static event is removed and the session
        // released only once.
        if (disposed)
        {
            return;
        }

        disposed = true;
        NetworkChange.NetworkAvailabilityChanged -= MainNetworkAvailabilityChanged;
        ReleaseSession();
        // The history board survives ReleaseSession and is disposed only here.
        ph?.Dispose();
        ph = null;
        serviceResponseFlyout.Dispose();
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Closes every board and page of the current user. The window itself stays for the next login.
    /// </summary>
    private void ReleaseSession()
    {
        try
        {
            // Saved while the user is still set; Logout relies on calling this before
            // AppContext.ClearUserInfo.
            if (AppContext.User != null) CPasswordChecking.SaveToLocalStore(this, EventArgs.Empty);
            CloseWebSocketWarningMessage();
            // Cancelling makes a running manual test report itself as not measured and clear its
            // own field.
            serviceResponseTest?.Cancel();
            serviceResponseFlyout.Close();
            streamingPanels.DisposeAll();
            environmentCoordinator?.Dispose();
            environmentCoordinator = null;
            // The field is cleared before termination, so while the board shuts down
            // IsPrimaryTranscriptionBoardAvailable already reads false and nothing is routed to
            // it.
            if (primaryPanel != null)
            {
                var panel = primaryPanel;
                primaryPanel = null;
                panel.ForcedTermination();
                panel.DisposeAndCloseForReplacement();
                TransparentConversationDisplayChanged?.Invoke(this, EventArgs.Empty);
            }

            // Ends the history board's meeting but keeps the window object for the next session.
            ph?.PanelForcedTermination();
            // The settings page gets its closing call before disposal, as when navigating away
            // from it.
            if (pages.TryGetValue(ScreenNameDefine.SettingScreen, out var setting))
            {
                ((UserControlSetting)setting).OnClosing();
            }

            // Only pages that implement IDisposable are disposed; the cache is then emptied so the
            // next user gets fresh pages.
            foreach (var page in pages.Values)
            {
                (page as IDisposable)?.Dispose();
            }

            pages.Clear();
            PageHost.Content = null;
            currentScreen = string.Empty;
            // Clearing shortcuts makes the next RefreshShortcutItems remove the pinned items
            // without adding new ones.
            if (shortcuts != null)
            {
                shortcuts.Changed -= Shortcuts_Changed;
                shortcuts = null;
            }

            RefreshShortcutItems();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// Releases the session while the user is still set, then clears the user, then tells App to
    /// show the login window.
    /// </summary>
    private void Logout()
    {
        IsExit = false;
        ReleaseSession();
        AppContext.ClearUserInfo();
        MainWindowCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void MainWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible)
        {
            // Hidden to the tray, the settings page is closed as on navigating away, which stops
            // its microphone preview; showing the window opens it again.
            if (currentScreen == ScreenNameDefine.SettingScreen)
            {
                (GetPage(ScreenNameDefine.SettingScreen) as UserControlSetting)?.OnClosing();
            }
            return;
        }

        // Returning from the tray to the settings page reopens it, matching the OnClosing call
        // made when the window was hidden.
        if (currentScreen == ScreenNameDefine.SettingScreen)
        {
            _ = (GetPage(ScreenNameDefine.SettingScreen) as UserControlSetting)?.OnOpeningAsync();
        }

        MainWindowDisplaySuccess?.Invoke(this, EventArgs.Empty);
        if (termsCheckPending)
        {
            // Cleared before showing, so the terms dialog appears only once per Init.
            termsCheckPending = false;
            _ = ShowNewTermsAsync();
        }
    }

    private async Task ShowNewTermsAsync()
    {
        try
        {
            // Read by MainWindow_Closing for as long as the dialog is open.
            isTermsDialogOpen = true;
            await new CCheckNewTerms(RootContentDialogHost).ShowSettingAsync();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
        finally
        {
            isTermsDialogOpen = false;
        }
    }

    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // An exit that is already requested, or a disposed window, lets the close go ahead.
        if (IsExit || App.IsAppExitRequested || disposed)
        {
            return;
        }

        // The handler is async, so the close is cancelled before the first await; the real outcome
        // is a Hide or an application exit requested afterwards.
        e.Cancel = true;
        // Refusing the new terms closes the owner window, which ends the application.
        if (isTermsDialogOpen)
        {
            ExitApplication();
            return;
        }

        // A second close while the tray-or-exit dialog is open is ignored.
        if (isCloseDialogOpen)
        {
            return;
        }

        // With a remembered choice the dialog is skipped; for example ExitApplication true exits
        // at once, false hides to the tray.
        var closeBehavior = AppContext.Settings.CloseBehavior;
        if (closeBehavior.RememberChoice)
        {
            CloseTo(closeBehavior.ExitApplication);
            return;
        }

        try
        {
            isCloseDialogOpen = true;
            var dialog = new CMainWindowCloseDialog(RootContentDialogHost);
            // A dismissed dialog keeps the window open and the session running.
            if (!await dialog.ShowSettingAsync())
            {
                return;
            }

            // The choice is saved only when the user asks, so later closes skip the dialog.
            if (dialog.ShouldRemember)
            {
                closeBehavior.RememberChoice = true;
                closeBehavior.ExitApplication = dialog.ExitApplication;
                AppContext.SaveSettings();
            }

            CloseTo(dialog.ExitApplication);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
        finally
        {
            isCloseDialogOpen = false;
        }
    }

    private void CloseTo(bool exitApplication)
    {
        if (exitApplication)
        {
            ExitApplication();
        }
        else
        {
            // Hiding keeps the session and its boards running in the tray.
            Hide();
        }
    }

    private void ExitApplication()
    {
        // IsExit is set first, so the Closing raised by the application exit passes straight
        // through the guard.
        IsExit = true;
        CloseAllStreamingPanels();
        App.RequestApplicationExit();
    }

    #endregion

    #region Navigation

    private void NavigationItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is NavigationViewItem { Tag: string screen })
        {
            // Logout goes through a confirmation and never becomes a page.
            if (screen == ScreenNameDefine.LogoutScreen)
            {
                _ = ConfirmLogoutAsync();
                return;
            }

            Navigate(screen);
        }
    }

    private async Task ConfirmLogoutAsync()
    {
        if (await AppDialogService.ConfirmAsync(this, Properties.Resources.LogoutConfirm, Properties.Resources.DoLogout, Properties.Resources.Cancel))
        {
            // Login info is written before Logout clears the user.
            RecommendationHelper.WriteLoginInfo(AppConfig.LoginInfoPath);
            Logout();
        }
    }

    private void Navigate(string screen)
    {
        try
        {
            // Without a signed-in user no page is created or shown.
            if (AppContext.User == null)
            {
                return;
            }

            // Leaving the settings page runs its closing step, which stops the microphone preview
            // as described in MainWindow_IsVisibleChanged.
            if (currentScreen == ScreenNameDefine.SettingScreen && screen != currentScreen)
            {
                (GetPage(ScreenNameDefine.SettingScreen) as UserControlSetting)?.OnClosing();
            }

            var page = GetPage(screen);
            // A screen with no page, for example an unknown tag, leaves the current page and
            // highlight unchanged.
            if (page == null)
            {
                return;
            }

            PageHost.Content = page;
            // Computed before currentScreen changes; choosing the screen that is already shown
            // skips the opening hooks below.
            var opened = currentScreen != screen;
            currentScreen = screen;
            // Exactly the items whose Tag equals the screen are activated; all others are
            // deactivated.
            foreach (var item in MainNavigation.MenuItems.OfType<NavigationViewItem>())
            {
                if (Equals(item.Tag, screen))
                {
                    item.Activate(MainNavigation);
                }
                else
                {
                    item.Deactivate(MainNavigation);
                }
            }

            if (!opened)
            {
                return;
            }

            switch (page)
            {
                case UserControlSetting setting:
                    _ = setting.OnOpeningAsync();
                    break;
                case UserControlRecognitionControl recognition:
                    recognition.OnOpening();
                    break;
                case UserControlToolCenter toolCenter:
                    toolCenter.RefreshContext();
                    break;
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    private FrameworkElement? GetPage(string screen)
    {
        if (pages.TryGetValue(screen, out var existing))
        {
            return existing;
        }

        // Pages are built for the signed-in user: the Lite edition gets the Lite meeting list,
        // every other edition the Full one. The mixer page comes from the primary board, which is
        // created here if needed, and the tool center needs the shortcuts made by Init.
        FrameworkElement? page = screen switch
        {
            ScreenNameDefine.ChannelScreen => AppContext.User?.Version == SchemaVersionEnum.Lite
                ? new UserControlChannelLite(this)
                : new UserControlChannelFull(this),
            ScreenNameDefine.HistoryScreen => new UserControlHistory(this),
            ScreenNameDefine.RecognitionControlScreen => new UserControlRecognitionControl(this),
            ScreenNameDefine.MixerScreen => EnsurePrimaryPanel().CreateMixerWorkspace(),
            ScreenNameDefine.MultiWindowScreen => CreateMultiWindowView(),
            ScreenNameDefine.DictionaryScreen => new UserControlDictionaryEdit(this),
            ScreenNameDefine.NoticeScreen => new UserControlNotice(this),
            ScreenNameDefine.ToolCenterScreen => new UserControlToolCenter(shortcuts!, OpenTool, CaptureToolCenterContext),
            ScreenNameDefine.SettingScreen => CreateSettingPage(),
            _ => null
        };
        // Only created pages are cached, so an unknown screen is looked up again on each call.
        if (page != null)
        {
            pages[screen] = page;
        }

        return page;
    }

    private UserControlSetting CreateSettingPage()
    {
        var setting = new UserControlSetting(this);
        // Initialisation is started and not awaited, so the page can be shown while it loads.
        _ = setting.InitializeAsync();
        return setting;
    }

    private void ShowAndActivate()
    {
        if (!IsVisible)
        {
            Show();
        }

        // A minimised window is restored first, because Activate alone would leave it minimised.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    internal void ShowSettingWindow(SettingsSectionKey section)
    {
        ShowAndActivate();
        // Navigate caches the settings page, so the GetPage call below returns that same instance.
        Navigate(ScreenNameDefine.SettingScreen);
        (GetPage(ScreenNameDefine.SettingScreen) as UserControlSetting)?.ShowSettingsSectionFromExternal(section);
    }

    /// <summary>Re-reads the settings page after settings were changed elsewhere.</summary>
    public void ReloadSettingScreen()
    {
        if (pages.TryGetValue(ScreenNameDefine.SettingScreen, out var page) && page is UserControlSetting setting)
        {
            _ = setting.ReloadSettingAsync();
        }
    }

    public void ReloadCurrentPageListScreen()
    {
        // Only the Full meeting list reloads; for the Lite page the cast yields null and nothing
        // happens.
        if (pages.TryGetValue(ScreenNameDefine.ChannelScreen, out var channel))
        {
            (channel as UserControlChannelFull)?.ReloadCurrentPage();
        }

        if (pages.TryGetValue(ScreenNameDefine.HistoryScreen, out var history))
        {
            (history as UserControlHistory)?.ReloadCurrentPage();
        }
    }

    public void NotificationCount()
    {
        // May be called from any thread; the call is reposted to the UI thread before the menu
        // item is touched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(NotificationCount));
            return;
        }

        // With no user the count is zero, so the item shows the plain notice label.
        var count = AppContext.User == null ? 0 : NotificationStore.SelectTotalNewFiles();
        NoticeItem.Content = count > 0 ? $"{Properties.Resources.Notice} ({count})" : Properties.Resources.Notice;
    }

    /// <summary>
    /// The session is no longer valid: the notice is shown and the user is logged out.
    /// </summary>
    public void OpenAlertTimeout()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OpenAlertTimeout));
            return;
        }

        // Ignored while a session-end message is already open or after logout.
        if (isAlertTimeoutOpen || AppContext.User == null)
        {
            return;
        }

        // The last failure message is consumed, so it is shown once; without one the generic
        // authentication-failed text is used.
        _ = EndSessionWithMessageAsync(TokenEx.ConsumeLastFailureMessage() ?? Properties.Resources.AuthenticationFailed);
    }

    /// <summary>The account was deleted: the notice is shown and the user is logged out.</summary>
    public void OpenDeletedAcoountMessage()
    {
        // Login info is written before the session ends.
        RecommendationHelper.WriteLoginInfo(AppConfig.LoginInfoPath);
        _ = EndSessionWithMessageAsync(Properties.Resources.DeleteCompleted);
    }

    private async Task EndSessionWithMessageAsync(string message)
    {
        // The flag covers the whole sequence, so a second timeout during the message is ignored.
        isAlertTimeoutOpen = true;
        try
        {
            // Boards and pages close before the message appears; Logout below runs ReleaseSession
            // again, which then finds them already gone.
            ReleaseSession();
            // The message is owned by this window only while it is visible; hidden in the tray, it
            // has no owner.
            await AppDialogService.ShowMessageAsync(message, IsVisible ? this : null);
            Logout();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
        finally
        {
            isAlertTimeoutOpen = false;
        }
    }

    private void MainNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // The event arrives off the UI thread, so the work is posted to the dispatcher and the
        // user is checked again there.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (AppContext.User == null)
            {
                return;
            }

            // In reception mode the coordinator passes the change to the board and the reception
            // screen; otherwise the primary board gets it directly.
            if (environmentCoordinator != null)
            {
                environmentCoordinator.NotifyNetworkAvailability(e.IsAvailable);
            }
            else
            {
                primaryPanel?.ChangeNetworkAvailability(e.IsAvailable);
            }

            streamingPanels.NotifyNetworkAvailability(e.IsAvailable);
            ph?.NetworkAvailabilityChange(e.IsAvailable);
            if (IsVisible)
            {
                // The snackbar appears only while the window is visible; the boards are told in
                // every case.
                AppSnackbarService.Show(e.IsAvailable ? MessageDefault.DetectNetworkRecovery : MessageDefault.DetectNetworkDisconnect, this);
            }
        }));
    }

    #endregion

    #region Boards

    /// <summary>
    /// Initialized means the board object exists; Available also requires it to be visible and not
    /// closed.
    /// </summary>
    public bool IsPrimaryTranscriptionBoardInitialized => primaryPanel != null;

    public bool IsPrimaryTranscriptionBoardAvailable => primaryPanel is { IsVisible: true, IsClosed: false };

    internal ITransparentConversationDisplay? TransparentConversationDisplay => primaryPanel as ITransparentConversationDisplay;

    /// <summary>
    /// Posts the board state to the server whenever it changes: 1 idle, 2 a board is open, 3
    /// recognising.
    /// </summary>
    public int appState
    {
        get => currentAppState;
        set
        {
            // Setting the current value again posts nothing; for example 2, 2, 3 produces two
            // posts.
            if (currentAppState == value)
            {
                return;
            }

            currentAppState = value;
            var user = AppContext.User;
            var api = ApiContext;
            // With no user or API the new value is still stored, but nothing is sent.
            if (user == null || api?.SetAppState == null)
            {
                return;
            }

            // Posted on the thread pool; a failed post is only logged, and the stored value stays
            // changed.
            Task.Run(() =>
            {
                try
                {
                    var result = api.SetAppState.PostWithHeaderCall(AuthenticatedRequestHeaders.Create(user), ApiConst.CommonVersion.Params.SetAppState, new object[] { value });
                    if (result.StatusCode != HttpStatusCode.OK)
                    {
                        ClsLog.Warn("SetAppState failed: " + result.StatusCode);
                    }
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            });
        }
    }

    private PanelStream EnsurePrimaryPanel()
    {
        if (primaryPanel != null)
        {
            return primaryPanel;
        }

        // The board type is chosen once by reception mode and kept until ReleaseSession clears it.
        primaryPanel = ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception)
            ? new PanelTransparentDisplay(this)
            : new PanelStream(this);
        TransparentConversationDisplayChanged?.Invoke(this, EventArgs.Empty);
        return primaryPanel;
    }

    /// <summary>
    /// Reception mode: the board runs on a fresh meeting, and power and network changes reach the
    /// board and the reception screen through one coordinator.
    /// </summary>
    private async Task StartReceptionAsync(UserInfo user)
    {
        try
        {
            EnsurePrimaryPanel();
            // The coordinator looks the reception page up in the cache on each use, so it works
            // even before that page exists.
            environmentCoordinator = new TransparentConversationEnvironmentCoordinator(TransparentConversationDisplay!,
                () => pages.TryGetValue(ScreenNameDefine.RecognitionControlScreen, out var page) ? page as UserControlRecognitionControl : null);
            var result = await new FreshMeetingCoordinator().CreateAsync(ApiContext);
            // A logout, a new login or an exit during the await makes the result stale, so it is
            // dropped without being shown.
            if (!ReferenceEquals(user, AppContext.User) || IsExit)
            {
                return;
            }

            MeetingCreationUi.ShowResult(this, result);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            PopupHelper.ShowMessage(MessageDefault.CommonMessage, this);
        }
    }

    public void OpenStreamingPanel(string meetingId, string userCode, string name, string createUserCode, string password = "", List<CLimitedNewMeeting.SearchedUser>? limitUsers = null)
    {
        var panel = EnsurePrimaryPanel();
        // A board already showing the same meeting is only brought forward; a different meeting
        // closes all boards first.
        if (IsPrimaryTranscriptionBoardAvailable)
        {
            if (panel.MeetingId == meetingId)
            {
                panel.Activate();
                return;
            }

            CloseAllStreamingPanels();
        }

        ((ITranscriptionBoardLifecycle)panel).Password = password ?? string.Empty;
        panel.Init(createUserCode, meetingId, name, limitUsers);
        panel.InitWebsocket(meetingId, userCode);
    }

    public void OpenHistoryPanel(string id, string userCode, string name, string createUserCode)
    {
        ph ??= new PanelHistory(this);
        // A visible history board has its current meeting ended before it loads the new one.
        if (ph.IsVisible)
        {
            ph.PanelForcedTermination();
        }

        ph.Init(createUserCode, id, name);
        ph.InitWebsocket(id, userCode);
    }

    public IReadOnlyList<PanelStream> GetOpenedPanels() => streamingPanels.GetOpened(primaryPanel);

    public IReadOnlyList<PanelStream> GetSecondaryPanelsSnapshot() => streamingPanels.GetSecondarySnapshot();

    public void UnregisterSecondaryPanel(PanelStream panel) => streamingPanels.Unregister(panel);

    public void CloseSecondaryPanels() => streamingPanels.CloseAll();

    public void CloseAllStreamingPanels()
    {
        // Secondary boards are closed first; the primary board's meeting is ended, but its window
        // object is kept for reuse.
        streamingPanels.CloseAll();
        if (IsPrimaryTranscriptionBoardAvailable)
        {
            primaryPanel!.ForcedTermination();
        }
    }

    /// <summary>Extra caption windows are offered everywhere except in reception mode.</summary>
    public bool IsMultiPanelStreamEnabled() => !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception);

    public void RefreshAdditionalMultiWindowDisplays()
    {
        // Only secondary boards that are still open are refreshed.
        foreach (var panel in streamingPanels.GetSecondarySnapshot().Where(panel => !panel.IsClosed))
        {
            panel.UpdateUI(false);
        }
    }

    public void ClosePrimaryTranscriptionBoardIfMeeting(string id)
    {
        if (IsPrimaryTranscriptionBoardAvailable && primaryPanel!.MeetingId == id)
        {
            CloseAllStreamingPanels();
        }
    }

    /// <summary>
    /// Empty when no primary board is available.
    /// </summary>
    public string GetPrimaryBoardMeetingId() => IsPrimaryTranscriptionBoardAvailable ? primaryPanel!.MeetingId : string.Empty;

    /// <summary>
    /// Text the board sends into the meeting as a debug remark when recognition starts or stops.
    /// </summary>
    public string GetDebugInfo(RecordingSetting setting, bool micOff, long dayTime, long monthTime)
    {
        var user = AppContext.User;
        // Without settings or a user the remark is empty.
        if (setting == null || user == null)
        {
            return string.Empty;
        }

        // Five lines; for example, with the microphone off and translation disabled the third line
        // reads "language: <recognition language> / non", and the remaining times get an "s"
        // suffix.
        return string.Join(Environment.NewLine,
            "version: " + AppConfig.GetVersionStr(),
            "mic: " + (micOff ? "off" : "on") + " " + setting.MicName,
            "language: " + EnumEx.GetSocketLang(setting.Lang) + " / " + (setting.IsTranslationEnable ? EnumEx.GetSocketLang(setting.TranslationLang) : "non"),
            "engine: " + setting.SelectedSpeechEndpointId + " diarization: " + setting.IsDiarization,
            "remaining: " + dayTime + "s / " + monthTime + "s");
    }

    /// <summary>
    /// Dialogs are owned by the board while it is showing, so they appear with it, and by this
    /// window otherwise.
    /// </summary>
    public CWindowBase GetPrimaryBoardDialogOwner() => IsPrimaryTranscriptionBoardAvailable
        ? ((ITranscriptionBoardMeetingDialogHost)primaryPanel!).DialogOwner
        : this;

    public void LowerPrimaryBoardForDialog()
    {
        ((ITranscriptionBoardDialogHost?)primaryPanel)?.LowerForDialog();
        streamingPanels.SetTopmost(false);
    }

    public void RestorePrimaryBoardTopmostAfterDialog()
    {
        ((ITranscriptionBoardDialogHost?)primaryPanel)?.RestoreTopmostAfterDialog();
        streamingPanels.RestoreTopmost();
    }

    public void RestorePrimaryBoardTopmostWithChildWindows()
    {
        ((ITranscriptionBoardDialogHost?)primaryPanel)?.RestoreTopmostWithChildWindows();
        streamingPanels.RestoreTopmost();
    }

    /// <summary>
    /// These forwarders use null-conditional calls, so each does nothing when no primary board
    /// exists.
    /// </summary>
    public void ReloadPrimaryBoardDictionary() => ((ITranscriptionBoardDictionaryTarget?)primaryPanel)?.ReloadDictionary();

    public void SetPrimaryBoardAudioInformation(string text) => ((ITranscriptionBoardSettingsTarget?)primaryPanel)?.SetAudioInformation(text);

    internal void ApplyPrimarySpeechConfiguration(SpeechConfigurationChange change) => ((ITranscriptionBoardSettingsTarget?)primaryPanel)?.ApplySpeechConfigurationChange(change);

    public void RefreshPrimaryBoardLanguageButton() => ((ITranscriptionBoardSettingsTarget?)primaryPanel)?.RefreshLanguageButton();

    public void RefreshPrimaryBoardSpeakerControls() => ((ITranscriptionBoardSettingsTarget?)primaryPanel)?.RefreshSpeakerControls();

    public void RefreshPrimaryBoardAudioEventRecognition() => ((ITranscriptionBoardSettingsTarget?)primaryPanel)?.RefreshAudioEventRecognition();

    public void RefreshPrimaryBoardTranslationSpeechAvailability() => ((ITranscriptionBoardSettingsTarget?)primaryPanel)?.RefreshTranslationSpeechAvailability();

    public void RefreshPrimaryTranscriptionBoardUI() => primaryPanel?.UpdateUI(false);

    public void RefreshTranslationMirrorSetting()
    {
        primaryPanel?.RefreshTranslationMirrorSetting();
        streamingPanels.RefreshTranslationMirrorSetting();
    }

    public void ResetPrimaryBoardDefaultLocation()
    {
        ((ITranscriptionBoardSettingsTarget?)primaryPanel)?.ResetDefaultLocation();
        ph?.DefaultLocation();
    }

    /// <summary>
    /// Empty when no primary board exists.
    /// </summary>
    public string GetPrimaryBoardRecognitionUsageTimeText() => ((ITranscriptionBoardSettingsTarget?)primaryPanel)?.GetOrInitializeRecognitionUsageTimeText() ?? string.Empty;

    public IReadOnlyList<string>? LoadPrimaryBoardAlternativeText(string filePath) => ((ITranscriptionBoardAlternativeTextTarget?)primaryPanel)?.LoadAlternativeText(filePath);

    public async Task<bool> SavePrimaryBoardAlternativeTextAsync(IList<string> lines, string filePath)
    {
        // False tells the caller nothing was saved, because there is no board that accepts
        // alternative text.
        if (primaryPanel is not ITranscriptionBoardAlternativeTextTarget target)
        {
            return false;
        }

        await target.SaveAlternativeTextAsync(lines, filePath);
        return true;
    }

    public void ResetPrimaryBoardAlternativeText() => ((ITranscriptionBoardAlternativeTextTarget?)primaryPanel)?.ResetAlternativeText();

    /// <summary>
    /// A non-blank detail is appended on a new line after the standard text.
    /// </summary>
    public void ShowWebsocketOnErrorMessage(string message) => ShowWebSocketWarning(string.IsNullOrWhiteSpace(message)
        ? Properties.Resources.WebSocketConnectionFailed
        : Properties.Resources.WebSocketConnectionFailed + Environment.NewLine + message);

    public void ShowWebsocketOnCloseErrorMessage(string detail) => ShowWebSocketWarning(string.IsNullOrWhiteSpace(detail)
        ? Properties.Resources.WebSocketDisconnected
        : Properties.Resources.WebSocketDisconnected + Environment.NewLine + detail);

    public void CloseWebSocketWarningMessage()
    {
        var warning = webSocketWarning;
        // The field is cleared before Close, so the Closed handler of the old window sees it is no
        // longer current.
        webSocketWarning = null;
        if (warning?.IsVisible == true)
        {
            warning.Close();
        }
    }

    private void ShowWebSocketWarning(string message)
    {
        // No warning is shown after logout.
        if (AppContext.User == null)
        {
            return;
        }

        CloseWebSocketWarningMessage();
        var warning = new CWarningMsg(GetPrimaryBoardDialogOwner(), true);
        warning.txtMessage.Text = message;
        warning.Closed += (_, _) =>
        {
            // Only the warning that is still current clears the field; an older one closing later
            // leaves the newer one in place.
            if (ReferenceEquals(webSocketWarning, warning))
            {
                webSocketWarning = null;
            }
        };
        webSocketWarning = warning;
        warning.Show();
    }

    #endregion

    #region Multi-window

    private IReadOnlyList<MultiWindowBoard> GetMultiWindowBoards()
    {
        // Board 0 is the primary board, using its saved display setting or a new default, and it
        // carries the panel only while the board is available.
        var boards = new List<MultiWindowBoard>
        {
            new(0, AppContext.Settings.MainPanelDisplaySetting ?? new SecondaryPanelSetting(), IsPrimaryTranscriptionBoardAvailable ? primaryPanel : null)
        };
        var settings = AppContext.Settings.SecondaryPanelSettings;
        // Secondary boards are numbered by list position plus one, and deleted entries are skipped
        // without renumbering; for example, settings [A, deleted B, C] yield boards 0, 1 and 3.
        for (var i = 0; i < settings.Count; i++)
        {
            if (settings[i] is { IsDeleted: false } setting)
            {
                boards.Add(new(i + 1, setting, streamingPanels.Find(i + 1)));
            }
        }

        return boards;
    }

    private void ShowMultiWindow(MultiWindowBoard board)
    {
        // Board 0 can only be brought forward, never opened here.
        if (board.Index == 0)
        {
            if (IsPrimaryTranscriptionBoardAvailable)
            {
                primaryPanel!.Activate();
            }

            return;
        }

        streamingPanels.OpenProfile(this, primaryPanel!, board.Index);
    }

    private void SaveMultiWindow(MultiWindowBoard board)
    {
        // Only board 0's settings object must be stored back; secondary settings are the list
        // entries themselves and are saved in place.
        if (board.Index == 0)
        {
            AppContext.Settings.MainPanelDisplaySetting = board.Settings;
        }

        AppContext.SaveSettings();
        board.Panel?.UpdateUI(false);
    }

    private int AddMultiWindow(MultiWindowBoard? _)
    {
        var index = MultiWindowPresetCatalog.TryAdd(AppContext.Settings.SecondaryPanelSettings, new SecondaryPanelSetting());
        // A negative index means the preset limit is reached; the exception message states the
        // maximum count.
        if (index < 0)
        {
            throw new InvalidOperationException(string.Format(MultiWindowText.PresetLimit, MultiWindowPresetCatalog.MaximumPresetCount));
        }

        AppContext.SaveSettings();
        return index;
    }

    private void RemoveMultiWindow(MultiWindowBoard board)
    {
        board.Panel?.ForceCloseSubWindow();
        // Marked deleted instead of removed, so the other boards keep their indices.
        board.Settings.IsDeleted = true;
        AppContext.SaveSettings();
    }

    private MultiWindowView CreateMultiWindowView()
    {
        // The user is captured now, and the last delegate reports whether that same user is still
        // signed in.
        var owner = AppContext.User;
        return new MultiWindowView(
            GetMultiWindowBoards,
            () => ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer),
            () => AppContext.Settings.RecordingSetting.Mixer?.GetDisplayInputs() ?? Array.Empty<MixerInput>(),
            SaveMultiWindow,
            ShowMultiWindow,
            board => board.Panel?.ForceCloseSubWindow(),
            AddMultiWindow,
            RemoveMultiWindow,
            () => ReferenceEquals(owner, AppContext.User));
    }

    public void OpenMultiWindowManager(int index)
    {
        ShowAndActivate();
        Navigate(ScreenNameDefine.MultiWindowScreen);
        (GetPage(ScreenNameDefine.MultiWindowScreen) as MultiWindowView)?.Select(index);
    }

    internal MultiWindowPresetMenu CreateMultiWindowPresetMenu() => new(
        GetMultiWindowBoards,
        ShowMultiWindow,
        () => OpenMultiWindowManager(0),
        () => IsPrimaryTranscriptionBoardAvailable);

    #endregion

    #region Tool center

    private ToolCenterContext CaptureToolCenterContext()
    {
        var user = AppContext.User;
        var settings = AppContext.Settings;
        // The running mode comes from the signed-in user; the next startup mode is resolved from
        // the saved settings.
        var active = ApplicationModePolicy.IsActive(user, ApplicationStartupMode.Reception) ? ApplicationStartupMode.Reception
            : ApplicationModePolicy.IsActive(user, ApplicationStartupMode.Mixer) ? ApplicationStartupMode.Mixer
            : ApplicationStartupMode.Standard;
        var next = ApplicationModePolicy.Resolve(user?.Version, user?.GroupCode, settings.StartupMode,
            settings.TransparentConversation.IsReceptionModeEnabled, settings.RecordingSetting.Mixer?.Enabled == true);
        var corporate = ApplicationModePolicy.CanUseCorporateModes(user);
        // A forced reception mode is reported only for corporate users.
        return new(active, next, corporate, corporate && ReceptionModeGroupPolicy.IsForced(user?.GroupCode),
            IsPrimaryTranscriptionBoardAvailable, user?.isUseChatGPT == true);
    }

    /// <summary>
    /// Opens a tool card or pinned shortcut. A mode other than the running one is saved as the
    /// next startup mode and applied by a restart.
    /// </summary>
    private async void OpenTool(string id)
    {
        try
        {
            var context = CaptureToolCenterContext();
            switch (id)
            {
                case ToolCard.StandardModeId:
                case "reception":
                case "mixer":
                    var mode = id == "reception" ? ApplicationStartupMode.Reception
                        : id == "mixer" ? ApplicationStartupMode.Mixer : ApplicationStartupMode.Standard;
                    // Choosing the running mode navigates to reception control in reception mode
                    // and to the mixer screen otherwise.
                    if (mode == context.ActiveMode)
                    {
                        Navigate(mode == ApplicationStartupMode.Reception ? ScreenNameDefine.RecognitionControlScreen : ScreenNameDefine.MixerScreen);
                        return;
                    }

                    // The new mode is saved even if the restart is declined, so it applies at the
                    // next startup.
                    AppContext.Settings.StartupMode = mode;
                    AppContext.SaveSettings();
                    (GetPage(ScreenNameDefine.ToolCenterScreen) as UserControlToolCenter)?.RefreshContext();
                    if (await AppDialogService.ConfirmAsync(this, ApplicationModeText.Restart, Properties.Resources.Yes, Properties.Resources.No))
                    {
                        App.RequestRestart();
                    }
                    return;
                case "service-response":
                    // The live figures are measured only while the panel is open.
                    ServiceResponseMonitor.Shared.SetEnabled(true);
                    // The timer then refreshes the pinned panel each second until the flyout
                    // closes.
                    serviceResponseFlyout.PinOpen();
                    serviceResponseTimer.Start();
                    return;
                case "editor":
                    // Does nothing when no primary board exists.
                    primaryPanel?.OpenSubtitleEditor(this);
                    return;
                case "graphic-recording":
                    primaryPanel?.OpenGraphicRecording(false, this);
                    return;
                case "multi-window":
                    OpenMultiWindowManager(0);
                    return;
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    private void ShowToolDetails(string id)
    {
        Navigate(ScreenNameDefine.ToolCenterScreen);
        (GetPage(ScreenNameDefine.ToolCenterScreen) as UserControlToolCenter)?.ShowDetails(id);
    }

    private void Shortcuts_Changed(object? sender, EventArgs e) => RefreshShortcutItems();

    /// <summary>
    /// Pinned tools appear as sidebar items after the tool center item, in the pinned order; they
    /// open on click, can be dragged to reorder and carry the shortcut menu.
    /// </summary>
    private void RefreshShortcutItems()
    {
        // Old items are removed and their drag controllers disposed before the list is rebuilt.
        foreach (var (item, drag) in shortcutItems)
        {
            drag.Dispose();
            MainNavigation.MenuItems.Remove(item);
        }

        shortcutItems.Clear();
        var owner = shortcuts;
        if (owner == null)
        {
            return;
        }

        // Shortcuts go right after the tool center item; for example, with that item at index 6
        // the pinned tools fill indices 7, 8 and so on.
        var position = MainNavigation.MenuItems.IndexOf(ToolCenterItem) + 1;
        foreach (var id in owner.Ids.Where(ToolShortcuts.IsAvailable))
        {
            var item = new NavigationViewItem
            {
                Content = ToolTitle(id),
                Tag = id,
                ContextMenu = UserControlToolCenter.CreateShortcutMenu(owner, id, () => OpenTool(id), () => ShowToolDetails(id))
            };
            // The drag controller stays active only while this shortcuts instance is still
            // current, and it suspends the flyout hover during a drag.
            var drag = new ToolShortcutDragController(item, id, owner, () => ReferenceEquals(owner, shortcuts), () => OpenTool(id), serviceResponseFlyout.SuspendHover);
            MainNavigation.MenuItems.Insert(position++, item);
            shortcutItems.Add((item, drag));
        }
    }

    /// <summary>
    /// An id without a known title is shown as the id itself.
    /// </summary>
    private static string ToolTitle(string id) => id switch
    {
        "service-response" => ServiceResponseText.Title,
        "editor" => ToolCenterText.Editor,
        "graphic-recording" => ToolCenterText.GraphicRecording,
        "multi-window" => MultiWindowText.Title,
        "speech-separation" => Properties.Resources.SpeechSeparator,
        _ => id
    };

    private void RefreshServiceResponse()
    {
        // The panel is told whether a primary board is available before the monitor's latest
        // snapshot is shown.
        ServiceResponse.SetPanelStreamOpen(IsPrimaryTranscriptionBoardAvailable);
        ServiceResponse.Update(ServiceResponseMonitor.Shared.Snapshot());
    }

    /// <summary>
    /// Runs the recognition response test for the signed-in user; a second request cancels it.
    /// </summary>
    private async void ServiceResponse_ManualTestRequested(object? sender, EventArgs e)
    {
        // While a test runs, this request cancels it, and the catch below shows the not-measured
        // state.
        if (serviceResponseTest != null)
        {
            serviceResponseTest.Cancel();
            return;
        }

        var user = AppContext.User;
        if (user == null)
        {
            return;
        }

        // The token source is disposed when the method returns, and the finally clears the field
        // so the next request starts a new test.
        using var cancellation = serviceResponseTest = new CancellationTokenSource();
        ServiceResponse.SetManualState(true, ServiceResponseText.Get("ManualMeasuring"));
        try
        {
            // Loads the test sample and opens connections as the signed-in user; the cancellation
            // token ends the test early.
            var report = await new RecognitionResponseTestService().RunAsync(
                RecognitionTestSample.Load(),
                token => RecognitionResponseTestConnection.OpenAsync(user, token),
                null,
                cancellation.Token);
            ServiceResponse.SetManualState(false, string.Empty, report);
        }
        catch (OperationCanceledException)
        {
            ServiceResponse.SetManualState(false, ServiceResponseText.Get("ManualNotMeasured"));
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            ServiceResponse.SetManualState(false, ServiceResponseText.Get("ManualFailed"));
        }
        finally
        {
            serviceResponseTest = null;
        }
    }

    #endregion
}
