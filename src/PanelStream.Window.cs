/*
 * Handles the panel window's native messages and mouse input, and restores and saves its position
 * and size. The WndProc hook handles the quiet hotkey, limits maximize and position changes,
 * queues work-area refreshes when the display changes, and wraps each move or size loop in
 * OnResizeBegin and OnResizeEnd; OnResizeEnd lays the panel out again and saves its bounds.
 * Restore, reset and save all go through PanelPositionSettings. Mouse handlers open the remark
 * editor when a caption is clicked and drag the window. For a maximized panel,
 * maximizedHeaderDragStart links the header press, mouse capture and the later restore-and-drag.
 */
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalreLia.Controls;
using ZalreLia.Extensions;
using ZalreLia.Interop.NativeMethods;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Shared;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;

namespace ZalreLia;

public partial class PanelStream : CWindowBase, IDisposable,
    ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget,
    ISubtitleScriptRegistrationBackend,
    ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget,
    ITranscriptionBoardAlternativeTextTarget,
    ITranscriptionBoardMessageEditingTarget
{
    private const int WM_ENTERSIZEMOVE = 0x0231;
    private const int WM_EXITSIZEMOVE = 0x0232;
    /// <summary>
    /// Id of the global quiet-mode hotkey registered for this board's window.
    /// </summary>
    private const int QuietHotKeyId = 0x5154;
    private bool quietHotKeyRegistered;
    /// <summary>
    /// Set once the board has been closed; it is shown again only through Init.
    /// </summary>
    public bool IsClosed = false;
    private CEditingMessage cEditingMessage;
    /// <summary>
    /// Set when the saved bounds lie on another display, so the board is maximized there once it is
    /// shown.
    /// </summary>
    private bool maximizeOnSecondaryDisplayWhenShown;
    /// <summary>
    /// Where the header of a maximized board was pressed; the drag restores the window once the
    /// mouse has moved far enough.
    /// </summary>
    private Point? maximizedHeaderDragStart;

    /// <summary>
    /// Returns a field as text, or empty when the field is missing, null or unreadable.
    /// </summary>
    private static string GetDynamicStringValue(dynamic? source, string key)
    {
        try
        {
            // For Json.NET tokens, a missing key and an explicit JSON null both give an empty
            // string.
            if (source is Newtonsoft.Json.Linq.JToken token)
            {
                var value = token[key];
                return value == null || value.Type == Newtonsoft.Json.Linq.JTokenType.Null ? string.Empty : value.ToString();
            }

            // Other objects go through the dynamic indexer. A value whose text is "null" in any
            // case counts as empty.
            dynamic? valueObject = source == null ? null : source[key];
            return valueObject == null || valueObject.ToString().Equals("null", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : valueObject.ToString();
        }
        catch
        {
            // Any failure of the dynamic or token lookup, such as a missing indexer or a string
            // key on an array, ends here, so callers never see an exception.
            return string.Empty;
        }
    }

    /// <summary>
    /// wndprocを上書きして、ウインドウメッセージに介入します
    /// </summary>
    /// <param name="hwnd"></param>
    /// <param name="msg">メッセージ</param>
    /// <param name="wParam"></param>
    /// <param name="lParam"></param>
    /// <param name="handled"></param>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only the registered quiet hotkey id is handled. The toggle runs only on a visible,
        // non-minimized, open panel that shows standard controls, but the message is marked
        // handled either way.
        if (msg == UserMessages.WM_HOTKEY && wParam.ToInt32() == QuietHotKeyId && quietHotKeyRegistered)
        {
            if (ShouldShowStandardBoardControls && IsVisible && WindowState != WindowState.Minimized && !IsClosed && !mIsDisposed && !isMeetingClosing)
            {
                Activate();
                Keyboard.Focus(this);
                ToggleQuietWindow();
            }

            handled = true;
            return nint.Zero;
        }

        // handled is left false, so default processing still runs after the maximize bounds have
        // been adjusted.
        if (msg == WinApi.WM_GETMINMAXINFO)
        {
            ConstrainPanelMaximizeBounds(hwnd, lParam);
            return nint.Zero;
        }

        if (msg == WinApi.WM_WINDOWPOSCHANGING)
        {
            // Normal-window drags must remain unclamped. Clamp only while a
            // persisted/maximized window is transitioning into the work area.
            if (KeepPanelAboveTaskbar || IsZoomed(hwnd))
                ConstrainPanelWindowPosition(hwnd, lParam);
        }

        // Display, DPI and setting changes can move the work area, so both refreshes are queued
        // instead of run inside the message.
        if (msg is WinApi.WM_DISPLAYCHANGE or WinApi.WM_DPICHANGED or WinApi.WM_SETTINGCHANGE)
        {
            QueuePanelWorkAreaRefresh();
            QueueQuietLayoutRefresh();
        }

        // 0x0214: WM_SIZING, 0x0216: WM_MOVING
        if (msg == WM_ENTERSIZEMOVE || msg == 0x0214 || msg == 0x0216)
        {
            // WM_SIZING and WM_MOVING arrive many times during a drag. OnResizeBegin only sets a
            // flag and stops a timer, so repeated calls do no harm.
            OnResizeBegin();
        }

        if (msg == WM_EXITSIZEMOVE)
        {
            OnResizeEnd();
        }

        return nint.Zero;
    }

    /// <summary>
    /// リサイズ開始
    /// </summary>
    private void OnResizeBegin()
    {
        // While this flag is set the hover input panel is not hidden. The timer stop cancels a
        // hide that was already pending.
        inputPanelResizeInProgress = true;
        inputPanelHideTimer?.Stop();
    }

    /// <summary>
    /// リサイズ終了
    /// </summary>
    private void OnResizeEnd()
    {
        // Layout is refreshed at once and again at Loaded priority, so text wraps at the new width
        // even if heights settle later.
        inputPanelResizeInProgress = false;
        RefreshVisibleMessageLayout();
        _ = Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            () =>
            {
                // DataTriggerによる高さ復帰後の遅延描画も捕捉する
                RefreshVisibleMessageLayout();
            });

        // With auto-scroll on, the newest caption is selected and scrolled into view so the resize
        // does not leave the list mid-transcript.
        if (meetingMessageStore.Messages.Count > 0 && AutoScroll)
        {
            lvMessages.SelectedIndex = lvMessages.Items.Count - 1;
            ScrollTranscriptToEnd();
        }

        // Keeps the meeting name field as wide as its grid after the resize, then saves bounds and
        // refreshes the hover panel at the final size.
        MeetingName.Width = MeetingNameGrid.ActualWidth;
        SavePanelPosition();
        RefreshHoverInputPanel();
    }

    /// <summary>
    /// ListBoxで表示中の文章の折返しを
    /// リサイズ後の幅で再計算させる
    /// </summary>
    private void RefreshVisibleMessageLayout()
    {
        // A hidden list has nothing to rewrap. UpdateLayout forces the measure and arrange now
        // instead of on the next layout pass.
        if (lvMessages == null || lvMessages.Visibility != Visibility.Visible)
        {
            return;
        }

        lvMessages.InvalidateMeasure();
        lvMessages.InvalidateArrange();
        lvMessages.UpdateLayout();
    }

    /// <summary>
    /// パネル位置設定を返します。メイン画面はアプリ設定を使い、
    /// 複画面だけプロファイル専用の独立した設定に書き込みます。
    /// </summary>
    protected virtual WindowSizeInfo PanelPositionSettings =>
        IsPrimaryPanel || MultiWindowProfile == null
            ? AppContext.Settings.Size
            : MultiWindowProfile.WindowBounds ??= new WindowSizeInfo
            {
                Width = Width,
                Height = Height,
                Left = Left,
                Top = Top,
            };

    /// <summary>
    /// パネルの座標・サイズをデフォルト値で上書きします。
    /// </summary>
    public void SetDefaultLocation()
    {
        // Writes 200 by 150 at 100,100 through the settings, then SetPanelPosition reads those
        // values back, clamps them and applies them.
        var size = PanelPositionSettings;
        size.Height = 150;
        size.Width = 200;
        size.Left = 100;
        size.Top = 100;
        SetPanelPosition();
        UpdateLayout();
    }

    /// <summary>
    /// 保存位置からパネルを復元する
    /// </summary>
    private void SetPanelPosition()
    {
        // If a derived panel places itself on a preferred display, saved coordinates are ignored
        // and the flag asks for a maximize when the panel is shown.
        maximizeOnSecondaryDisplayWhenShown = TrySetPreferredDisplayBounds();
        if (maximizeOnSecondaryDisplayWhenShown)
            return;

        var size = PanelPositionSettings;
        var height = size.Height;
        var width = size.Width;
        var left = size.Left;
        var top = size.Top;

        // Uses the screen that Windows Forms returns for the saved top-left corner.
        Rectangle screenBounds = Screen.GetBounds(new System.Drawing.Point((int)left, (int)top));

        // A left edge past the screen's right edge becomes right edge minus width. Example: screen
        // 0 to 1920, saved left 2000, width 200, gives Left 1720. The next line then lifts any
        // value left of the screen edge to that edge.
        Left = (screenBounds.Left + screenBounds.Width > left) ? left : screenBounds.Left + screenBounds.Width - width;
        Left = (screenBounds.Left < Left) ? Left : screenBounds.Left;

        // The same two-step clamp applied vertically, using the saved height.
        Top = (screenBounds.Top + screenBounds.Height > top) ? top : screenBounds.Top + screenBounds.Height - height;
        Top = (screenBounds.Top < Top) ? Top : screenBounds.Top;

        Height = height;
        Width = width;

        // A second pass through AutoFixWindowPosition can still change all four values after the
        // screen clamp.
        var fixedWindow = AutoFixWindowPosition(Left, Top, Width, Height);
        Left = fixedWindow.Left;
        Top = fixedWindow.Top;
        Width = fixedWindow.Width;
        Height = fixedWindow.Height;
    }

    /// <summary>
    /// Derived panels override these. The base panel never places itself on a preferred display.
    /// </summary>
    protected virtual bool TrySetPreferredDisplayBounds() => false;
    protected virtual bool PlaceOnPreferredDisplayBeforeMaximize() => true;

    private Rect GetPanelWindowBounds()
    {
        // 最大化中は復元座標を保存する。現在の座標を保存すると次起動時に全画面透明窓になる。
        return WindowState == WindowState.Normal
            ? new(Left, Top, Width, Height)
            : RestoreBounds;
    }

    /// <summary>
    /// パネル位置 (座標とサイズ) を保存する
    /// </summary>
    private void SavePanelPosition()
    {
        // Bounds come from GetPanelWindowBounds, and the whole settings store is saved on each
        // call.
        var bounds = GetPanelWindowBounds();
        var size = PanelPositionSettings;
        size.Height = bounds.Height;
        size.Width = bounds.Width;
        size.Left = bounds.Left;
        size.Top = bounds.Top;
        AppContext.SaveSettings();
    }

    /// <summary>
    /// メッセージ領域がクリックされたとき、対象の発言の編集画面を開く
    /// ただし、編集中のメッセージボードの挙動が特殊なため、editingMainPnlを判定に入れる
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void WindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Order matters: quiet-mode handling, secondary panels, scroll bars and text, image or
        // helper-text hits all end the handler before an editor can open.
        if (HandleQuietMouseDown(e))
            return;

        if (!IsPrimaryPanel)
            return;

        if (IsScrollBarInteractionSource(e.OriginalSource as DependencyObject))
        {
            return;
        }

        // 現状ではブラウザーモードであっても不透明度の高い領域でclickeventを取得可能なため、ここで排除する
        var clickTarget = e.OriginalSource.GetType().Name;
        if (clickTarget.Equals("TextBoxView") || clickTarget.Equals("Image") || clickTarget.Equals("Path") || (clickTarget.Equals("TextBlock") && ((TextBlock)e.OriginalSource).Name.Equals("HelperTextTextBlock")))
        {
            return;
        }

        // Only a left click opens the editor, and not while the setting to hide the editing window
        // is on.
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left || AppContext.Settings.StreammingPanelProperties.IsHideEditingWindowMode)
            return;


        if (editingMainPnl != null)
        {
            // Clicks inside the open editing panel are ignored. GetParentSafe is used because the
            // source can be a content element with no visual parent.
            for (var d = e.OriginalSource as DependencyObject; d != null; d = GetParentSafe(d))
            {
                if (ReferenceEquals(d, editingMainPnl))
                    return;
            }
        }

        //Listboxをクリックした場合はparentは取得できないため再帰的に実行する
        // 親を再帰的に辿る（Grid or 特定コントロールまで）
        DependencyObject? parent = e.OriginalSource as DependencyObject;
        // Climbs to the caption grid. If no grid named PanelDisplayMessage is an ancestor, parent
        // ends null and the click is ignored.
        while (parent != null)
        {
            if (parent is Grid grid && grid.Name == "PanelDisplayMessage")
                break; // MessageBoardはGridのはず

            parent = VisualTreeHelper.GetParent(parent);
        }

        var parentBorder = parent as Grid;
        if (parentBorder == null)
            return;

        // メッセージ領域内のOutlinedTextBlockから発言情報を取得する
        var otb = parentBorder.GetChildOfType<OutlinedTextBlock>();
        // The caption's data context is read dynamically, so RemarkType must exist on it.
        dynamic dataContext = otb.DataContext;

        // remarkTypeが10のものはスキップする
        if ((int)dataContext.RemarkType == 10)
            return;

        // One editor instance is created once and reused. Each click points it at the current
        // transport and remark before showing it.
        cEditingMessage ??= new CEditingMessage(this, true);
        cEditingMessage.MessageTransport = meetingTransport;
        cEditingMessage.remarkId = otb.RemarkID;
        cEditingMessage.ShowSetting();
    }

    /// <summary>
    /// VisualTreeHelper.GetParent takes only Visual or Visual3D. Content elements use their Parent,
    /// and anything else uses the logical tree.
    /// </summary>
    private static DependencyObject? GetParentSafe(DependencyObject d)
    {
        if (d is null) return null;

        if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
            return VisualTreeHelper.GetParent(d);
        if (d is FrameworkContentElement fce) return fce.Parent;
        return LogicalTreeHelper.GetParent(d);
    }

    /// <summary>
    /// 編集中の音声再生状態を取り出す
    /// </summary>
    /// <returns></returns>
    public bool GetEditPlaying()
    {
        // False while no editor has been created yet.
        return this.cEditingMessage is not null && this.cEditingMessage.isPlaying;
    }

    /// <summary>
    /// マウスの座標がウインドウ内にあるかどうか
    /// </summary>
    public bool IsMouseOverWindow
    {
        get
        {
            // Both properties wrap dependency properties, so bindings and triggers see each
            // change.
            return (bool)GetValue(IsMouseOverWindowProperty);
        }
        set
        {
            SetValue(IsMouseOverWindowProperty, value);
        }
    }
    public bool IsMenuAvailable
    {
        get
        {
            return (bool)GetValue(IsMenuAvailableProperty);
        }
        set
        {
            SetValue(IsMenuAvailableProperty, value);
        }
    }

    /// <summary>
    /// ウインドウ座標をドラッグで移動できるようにする
    /// 右クリックメニューを出したときに移動が発動しないようにする
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void WindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // No dragging while quiet mode suppresses input.
        if (quietState.Suppressed)
            return;

        // A SizeAll cursor from GetPanelCursor marks the area where a press starts a move.
        if (e.ChangedButton == MouseButton.Left && GetPanelCursor(e.OriginalSource as DependencyObject) == System.Windows.Input.Cursors.SizeAll)
        {
            // A maximized panel cannot use DragMove. The grab point is recorded and the mouse
            // captured, and ContinueMaximizedHeaderDrag takes over. If capture fails, the pending
            // drag is dropped.
            if (WindowState == WindowState.Maximized && IsHeaderDragSource(e.OriginalSource as DependencyObject))
            {
                maximizedHeaderDragStart = e.GetPosition(this);
                if (!CaptureMouse())
                    maximizedHeaderDragStart = null;
                e.Handled = true;
                return;
            }

            // DragMove returns only when the button is released, so the save afterwards stores the
            // final position.
            DragMove();
            SavePanelPosition();
        }

        // マウスアップのイベントを発火する＝クリックできるようにする
        RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
        {
            RoutedEvent = UIElement.MouseLeftButtonUpEvent
        });
    }

    private void WindowMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Swallowed while quiet mode suppresses input, so no maximize toggle happens.
        if (quietState.Suppressed)
        {
            e.Handled = true;
            return;
        }

        // Any pending maximized-header drag is cancelled first, which releases capture before the
        // state flips.
        CancelMaximizedHeaderDrag();
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        e.Handled = true;
    }

    private bool IsHeaderDragSource(DependencyObject? source)
    {
        // True only when GridHeader is an ancestor of the press source. The walk stops at the
        // window itself.
        for (var current = source; current != null && current != this; current = GetParentSafe(current))
        {
            if (current == GridHeader)
                return true;
        }

        return false;
    }

    private void ContinueMaximizedHeaderDrag(MouseEventArgs e)
    {
        // Does nothing unless a maximized header press is pending.
        if (maximizedHeaderDragStart is not { } grabPoint)
            return;

        // Button released, panel no longer maximized, or a normal cursor required: the pending
        // drag is dropped.
        if (e.LeftButton != MouseButtonState.Pressed || WindowState != WindowState.Maximized || RequiresNormalPanelCursor)
        {
            CancelMaximizedHeaderDrag();
            return;
        }

        var current = e.GetPosition(this);
        // Movement below the system drag distance on both axes keeps the panel maximized, so a
        // plain click does not restore it.
        if (Math.Abs(current.X - grabPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(current.Y - grabPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Pointer position and maximized width must be read before restoring, because both change
        // once the state is Normal.
        var currentPointer = PointToScreen(current);
        var maximizedWidth = ActualWidth;
        CancelMaximizedHeaderDrag();
        RestorePanelForHeaderDrag(currentPointer, grabPoint, maximizedWidth);
        e.Handled = true;

        // Continue with WPF drag if the button is still physically down;
        // otherwise restore to normal without starting a phantom drag.
        if (Mouse.LeftButton == MouseButtonState.Pressed)
            DragMove();
        SavePanelPosition();
    }

    private void RestorePanelForHeaderDrag(System.Windows.Point screenPointer, System.Windows.Point grabPoint, double maximizedWidth)
    {
        // The grab's horizontal share of the header is kept. Example: X 960 of width 1920 gives
        // 0.5, so on a 400-wide restored panel the pointer lands 200 from the left edge.
        var grabRatio = Math.Clamp(grabPoint.X / Math.Max(1, maximizedWidth), 0d, 1d);
        WindowState = WindowState.Normal;
        UpdateLayout();

        // PointToScreen gives device pixels, so the pointer offset is divided by the DPI scale.
        // Example: 300 px at scale 1.5 gives 200 units.
        var origin = PointToScreen(new System.Windows.Point(0, 0));
        var dpi = VisualTreeHelper.GetDpi(this);
        Left += (screenPointer.X - origin.X) / dpi.DpiScaleX - ActualWidth * grabRatio;
        Top += (screenPointer.Y - origin.Y) / dpi.DpiScaleY - grabPoint.Y;
    }

    private void CancelMaximizedHeaderDrag()
    {
        if (maximizedHeaderDragStart is null)
            return;

        // The field is cleared before the capture is released. OnLostMouseCapture clears it too,
        // so losing capture any other way also ends the pending drag.
        maximizedHeaderDragStart = null;
        if (IsMouseCaptured)
            ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        maximizedHeaderDragStart = null;
        base.OnLostMouseCapture(e);
    }

    private void WindowPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A left release ends a pending maximized drag. The border refresh runs on every button
        // release.
        if (e.ChangedButton == MouseButton.Left)
            CancelMaximizedHeaderDrag();

        RefreshParentBorder();
    }

    private void WindowSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        // The header and bottom toolbar are laid out from the new size each time the window
        // resizes.
        UpdateHeaderButtonLayout(e.NewSize.Width);
        UpdateBottomToolbarLayout();
    }
}
