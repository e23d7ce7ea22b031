/*
 * Runs an auto-hiding quiet mode for boards that fill the screen or split it with a peer.
 * InitializeQuietMode creates a 250 ms timer and hooks window events; every layout change queues
 * one coalesced pass that refreshes all peer panels of the same main window. RefreshQuietMode
 * configures quietState from the setting and from whether the layout qualifies, then
 * ApplyQuietControls shows or hides the header, wake button, menus and popups. quietState decides
 * the Suppressed, Awake and Active states. Every method returns early until InitializeQuietMode
 * has created the timer.
 */
using MaterialDesignThemes.Wpf;
using MeCab;
using Microsoft.Win32;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using ZalreLia.Audio.Capture;
using ZalreLia.Audio.Mixer;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.AI;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Networking;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Settings;
using ZalreLia.UI.Panels;
using ZalreLia.UI.MultiWindow;

namespace ZalreLia;

public partial class PanelStream
{
    private DispatcherTimer quietIdleTimer;
    private bool quietRefreshPending;
    /// <summary>
    /// The number key of this board's quiet-mode hotkey (Ctrl+Alt+number); 0 while none is registered.
    /// </summary>
    private int quietHotKeyNumber;

    private int QuietHotKeyNumber => quietHotKeyNumber;
    /// <summary>
    /// Set only from ApplyQuietControls.
    /// </summary>
    public bool ShowPanelHeader
    {
        get => (bool)GetValue(ShowPanelHeaderProperty);
        private set => SetValue(ShowPanelHeaderProperty, value);
    }

    private void InitializeQuietMode()
    {
        quietIdleTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        // Each tick passes the elapsed time and the busy flag to quietState; controls are
        // reapplied only when Tick reports a change.
        quietIdleTimer.Tick += (_, _) =>
        {
            if (quietState.Tick(quietClock.Elapsed, IsQuietInteractionBusy()))
                ApplyQuietControls();
        };
        LocationChanged += (_, _) => QueueQuietLayoutRefresh();
        SizeChanged += (_, _) => QueueQuietLayoutRefresh();
        // Minimizing, hiding or closing resets quiet mode at once, and a refresh is still queued
        // so peers re-evaluate split layouts without this window.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
                ResetQuietMode();
            QueueQuietLayoutRefresh();
        };
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
                ResetQuietMode();
            QueueQuietLayoutRefresh();
        };
        Closed += (_, _) =>
        {
            ResetQuietMode();
            QueueQuietLayoutRefresh();
        };
        QuietWakeButton.SetValue(AutomationProperties.NameProperty, QuietText("QuietWake"));
        QuietWakeButton.SetValue(AutomationProperties.HelpTextProperty, QuietText("FullScreenQuietModeHint"));
    }

    /// <summary>
    /// A missing resource falls back to its key, so the UI never shows a null label.
    /// </summary>
    private static string QuietText(string name) =>
        Properties.Resources.ResourceManager.GetString(name) ?? name;

    /// <summary>
    /// Peers share this panel's main window, show standard board controls, and are open, visible
    /// and not minimized. The list includes this panel when it qualifies and is empty when there is
    /// no current Application.
    /// </summary>
    private PanelStream[] QuietPeers() =>
        Application.Current?.Windows.OfType<PanelStream>()
            .Where(panel => ReferenceEquals(panel.mainWindow, mainWindow) &&
                            panel.ShouldShowStandardBoardControls &&
                            !panel.mIsDisposed && !panel.IsClosed &&
                            panel.IsVisible && panel.WindowState != WindowState.Minimized)
            .ToArray() ?? Array.Empty<PanelStream>();

    private void QueueQuietLayoutRefresh()
    {
        // quietRefreshPending merges a burst of move and size events into one Background-priority
        // pass; nothing is queued before initialization or during dispatcher shutdown.
        if (quietIdleTimer is null || quietRefreshPending || Dispatcher.HasShutdownStarted)
            return;
        quietRefreshPending = true;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The flag is cleared before the loop, so events raised during the refresh can queue
            // another pass.
            quietRefreshPending = false;
            foreach (var panel in QuietPeers())
                panel.RefreshQuietMode();
        });
    }

    /// <summary>
    /// A maximized window always qualifies. Otherwise its screen rectangle must fill the monitor or
    /// its work area, or form a horizontal split with a peer against either, within a tolerance of
    /// 12 scaled by DPI. Example: at 150% scale the tolerance is 18.
    /// </summary>
    private bool IsQuietLayoutEligible()
    {
        if (WindowState == WindowState.Maximized)
            return true;
        if (!TryGetQuietBounds(this, out var bounds))
            return false;
        var panelRect = new System.Drawing.Rectangle((int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height);
        if (!TryGetPanelMonitor(panelRect, out var monitor))
            return false;
        var epsilon = 12d * VisualTreeHelper.GetDpi(this).DpiScaleX;
        var references = new[] { monitor.Monitor.Bounds, monitor.WorkArea.Bounds };
        foreach (var reference in references)
        {
            var referenceRect = new Rect(reference.X, reference.Y, reference.Width, reference.Height);
            if (PanelQuietState.Fills(bounds, referenceRect, epsilon))
                return true;
            foreach (var peer in QuietPeers())
            {
                if (ReferenceEquals(peer, this) || !TryGetQuietBounds(peer, out var peerBounds))
                    continue;
                if (PanelQuietState.FormsHorizontalSplit(bounds, peerBounds, referenceRect, epsilon))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns false when the window has no handle yet or GetWindowRect fails; otherwise gives the
    /// native window rectangle in screen coordinates.
    /// </summary>
    private static bool TryGetQuietBounds(PanelStream panel, out Rect bounds)
    {
        bounds = Rect.Empty;
        var handle = new WindowInteropHelper(panel).Handle;
        if (handle == IntPtr.Zero || !GetWindowRect(handle, out var native))
            return false;
        bounds = new Rect(native.Left, native.Top, native.Right - native.Left, native.Bottom - native.Top);
        return true;
    }

    private void RefreshQuietMode()
    {
        if (quietIdleTimer is null)
            return;
        // Any panel that can't show board controls, or is hidden, closing or minimized, leaves
        // quiet mode entirely.
        if (!ShouldShowStandardBoardControls || !IsVisible || IsClosed || mIsDisposed ||
            isMeetingClosing || WindowState == WindowState.Minimized)
        {
            ResetQuietMode();
            return;
        }
        // The previous state is captured so the entry hint appears only when suppression changes
        // from off to on.
        var wasSuppressed = quietState.Suppressed;
        var enabled = AppContext.Settings.StreammingPanelProperties.FullScreenQuietMode;
        quietState.Configure(enabled, IsQuietLayoutEligible());
        UpdateQuietHotKey(true);
        ApplyQuietControls();
        if (!wasSuppressed && quietState.Suppressed)
            ShowQuietEntryHint();
    }

    private void ApplyQuietControls()
    {
        if (quietIdleTimer is null)
            return;
        RefreshTypingStatusVisibility();
        // Notification popups are closed whenever quiet mode is active.
        if (quietState.Active)
            CloseQuietNotificationPopups();
        // The header shows only when not suppressed, and then only while awake or while the mouse
        // is over the window.
        ShowPanelHeader = !quietState.Suppressed && (quietState.Awake || IsMouseOverWindow);
        QuietWakeButton.Visibility = quietState.Suppressed ? Visibility.Visible : Visibility.Collapsed;
        // The quiet window menu appears only on the primary panel; its tooltip and automation name
        // mirror the header text.
        QuietWindowMenu.Visibility = IsPrimaryPanel && ShouldShowStandardBoardControls
            ? Visibility.Visible : Visibility.Collapsed;
        QuietWindowMenu.Header = QuietText(quietState.Active ? "QuietExitWindow" : "QuietEnterWindow");
        QuietWindowButton.ToolTip = QuietWindowMenu.Header;
        AutomationProperties.SetName(QuietWindowButton, (string)QuietWindowMenu.Header);
        QuietWindowIcon.Kind = quietState.Active ? PackIconKind.FullscreenExit : PackIconKind.Fullscreen;
        // While suppressed, header drags, context menus and the hover input panel are closed or
        // reset so nothing stays on top of the captions.
        if (quietState.Suppressed)
        {
            CancelMaximizedHeaderDrag();
            MeetingContextMenu.IsOpen = false;
            if (presetWindowMenu is not null) presetWindowMenu.IsOpen = false;
            ResetHoverInputPanel();
        }
        else RefreshHoverInputPanel();
        // The idle timer runs only while awake and visible, which limits ticks to the time when an
        // idle timeout can apply.
        if (quietState.Awake && IsVisible && !mIsDisposed)
            quietIdleTimer.Start();
        else
            quietIdleTimer.Stop();
    }

    private const uint QuietHotKeyModifiers = 0x0001 | 0x0002 | 0x4000; // MOD_ALT | MOD_CONTROL | MOD_NOREPEAT

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Keeps Ctrl+Alt+number registered for a visible board with standard controls, the number
    /// being the board's position (1 for the primary board). Disabling, or a change of number,
    /// unregisters it first.
    /// </summary>
    private void UpdateQuietHotKey(bool enabled)
    {
        var handle = new WindowInteropHelper(this).Handle;
        var number = enabled && handle != IntPtr.Zero && ShouldShowStandardBoardControls && IsVisible && !IsClosed
            ? MultiWindowIndex + 1
            : 0;
        if (number > 9)
            number = 0;
        if (quietHotKeyRegistered && number != QuietHotKeyNumber)
        {
            UnregisterHotKey(handle, QuietHotKeyId);
            quietHotKeyRegistered = false;
            quietHotKeyNumber = 0;
        }
        if (number == 0 || quietHotKeyRegistered)
            return;
        quietHotKeyRegistered = RegisterHotKey(handle, QuietHotKeyId, QuietHotKeyModifiers, (uint)('0' + number));
        quietHotKeyNumber = quietHotKeyRegistered ? number : 0;
    }

    /// <summary>
    /// Leaves quiet mode entirely: state, hotkey and idle timer, then shows the controls again.
    /// </summary>
    private void ResetQuietMode()
    {
        quietState.Reset();
        UpdateQuietHotKey(false);
        if (quietIdleTimer is null)
            return;
        quietIdleTimer.Stop();
        ApplyQuietControls();
    }

    /// <summary>
    /// Enters or leaves quiet mode by hand (menu, header button or hotkey).
    /// </summary>
    private void ToggleQuietWindow()
    {
        if (quietIdleTimer is null)
            return;
        if (quietState.Active)
            quietState.Exit();
        else
            quietState.Enter();
        ApplyQuietControls();
    }

    private void ClickQuietWindow(object sender, RoutedEventArgs e) => ToggleQuietWindow();

    /// <summary>
    /// The wake button brings the header back until the idle timeout puts it to sleep again.
    /// </summary>
    private void ClickQuietWake(object sender, RoutedEventArgs e)
    {
        if (quietIdleTimer is null)
            return;
        quietState.Wake(quietClock.Elapsed);
        ApplyQuietControls();
    }

    /// <summary>
    /// While quiet mode hides the controls, a press neither drags nor opens the editor; only the
    /// wake button acts on it. An awake board counts the press as activity.
    /// </summary>
    private bool HandleQuietMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (quietIdleTimer is null || !quietState.Active)
            return false;
        if (quietState.Suppressed)
            return true;
        quietState.Touch(quietClock.Elapsed);
        return false;
    }

    /// <summary>
    /// Anything the user is working with keeps the header awake: an open menu or popup, a dialog, a
    /// header drag, typing, or the mouse over the header or the input panel.
    /// </summary>
    private bool IsQuietInteractionBusy() =>
        MeetingContextMenu.IsOpen || isPresetWindowMenuOpen || DeviceInfoPopup.IsOpen ||
        IsNormalCursorScopeActive || maximizedHeaderDragStart is not null ||
        TextFromVoice.IsKeyboardFocusWithin || GridHeader.IsMouseOver || InputGrid.IsMouseOver;

    /// <summary>
    /// Join/leave and device notices would cover the captions, so they are closed in quiet mode.
    /// </summary>
    private void CloseQuietNotificationPopups()
    {
        if (cInOutMsg is { IsClosed: false })
            cInOutMsg.CloseImediately();
        if (cInOutAudioDeviceMsg is { IsClosed: false })
            cInOutAudioDeviceMsg.CloseImediately();
        _devicePopupTimer?.Stop();
        DeviceInfoToolTip.IsOpen = false;
        DeviceInfoPopup.IsOpen = false;
    }

    /// <summary>
    /// Tells the user once, when the board turns quiet by itself, how to bring the controls back.
    /// </summary>
    private void ShowQuietEntryHint()
        => TryShowSnackbar(QuietText("FullScreenQuietModeHint"), ControlAppearance.Secondary, TimeSpan.FromSeconds(5));
}
