/*
 * Supplies WPF converters for caption height, device status text and visibility, and a window base
 * class that adds a toast host and moves off-screen windows back onto a display. The toast host is
 * created on first need inside the first Grid of the window's visual tree. Windows that do not lie
 * fully inside any monitor's work area are moved onto the primary work area when their handle is
 * created. The PanelStream part only declares sequential structs for native window data. A splash
 * window can be raised above others. The lite channel control checks a digits-only invite code
 * through the API before asking the main window to open the streaming panel, and can also create a
 * new meeting channel.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using Windows.Data.Json;
using Microsoft.CognitiveServices.Speech;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Foundation;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Settings;
using ZalreLia.UI.Shared;
using Wpf.Ui.Controls;
using ContentAlignment = System.Drawing.ContentAlignment;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;
using Form = System.Windows.Forms.Form;
using IconInDataGrid = System.Windows.Controls.DataGridTemplateColumn;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace ZalreLia;

public partial class PanelStream
{
    /// <summary>
    /// Sequential layout makes each field marshal in the order declared, so reordering or retyping
    /// any field here changes the native memory layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HoverScreenPoint { public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct HoverWindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
    /// <summary>
    /// Five point pairs in fixed order; each MaximizePoint is two 32-bit ints, so the whole struct
    /// is ten consecutive ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PanelMinMaxInfo
    {
        public MaximizePoint Reserved;
        public MaximizePoint MaxSize;
        public MaximizePoint MaxPosition;
        public MaximizePoint MinTrackSize;
        public MaximizePoint MaxTrackSize;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct MaximizePoint { public int X; public int Y; }
    /// <summary>
    /// The Size int comes first, then the two rectangles and a flag word; the layout is positional,
    /// so this order must be kept.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PanelMonitorInfo
    {
        public int Size;
        public PanelNativeRect Monitor;
        public PanelNativeRect WorkArea;
        public uint Flags;
    }
    /// <summary>
    /// Handles use nint so the struct has the right size in both 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PanelWindowPosition
    {
        public nint Hwnd;
        public nint InsertAfter;
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public uint Flags;
    }
}

public sealed class CaptionVerticalHeightConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// 余白を差し引いた字幕MGrid高さを返す。
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Non-double, NaN, infinite, zero or negative input falls back to 400. Otherwise 64 is
        // removed with a floor of 40, so 500 gives 436 and 50 gives 40 rather than a negative
        // height.
        return value is double height && double.IsFinite(height) && height > 0 ? Math.Max(40, height - 64) : 400d;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
/// <summary>
/// 入力デバイスと出力デバイスの情報を状態バーに表示する値へ変換する。
/// </summary>
public sealed class PanelStreamDeviceInfoConverter : System.Windows.Data.IMultiValueConverter
{
    /// <summary>
    /// デバイス情報と追加情報を表示値へ変換する。
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The first binding value is the device text. An empty values array, a non-string or
        // whitespace all lead to the default line below.
        var callInformation = values.Length == 0 ? null : values[0] as string;
        if (string.IsNullOrWhiteSpace(callInformation))
        {
            // The default fills the DeviceInfo resource format with the None resource for both
            // device slots.
            callInformation = string.Format(ZalreLia.Properties.Resources.DeviceInfo,ZalreLia.Properties.Resources.None,ZalreLia.Properties.Resources.None);
        }

        // Later values are kept only if they are non-blank strings, and everything is then joined
        // one per line; for "Mic", null, "", "Net" the result is "Mic" and "Net" on two lines.
        return string.Join(System.Environment.NewLine, new[] { callInformation }.Concat(
            values.Skip(1).OfType<string>().Where(value => !string.IsNullOrWhiteSpace(value))));
    }

    /// <summary>
    /// 表示値から元の値配列へ戻す変換は未対応とする。
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
/// <summary>
/// bool型の値をVisibility型の値に変換するコンバータクラス
/// </summary>
public class BoolToVisibilityConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// bool型の値をVisibility型の値に変換するメソッド
    /// </summary>
    /// <param name="value">変換するbool型の値</param>
    /// <param name="targetType">変換先の型</param>
    /// <param name="parameter">コンバータパラメータ</param>
    /// <param name="culture">カルチャ情報</param>
    /// <returns>変換されたVisibility型の値</returns>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value is bool visible && visible ? Visibility.Visible : Visibility.Hidden;
    /// <summary>
    /// Visibility型の値をbool型の値に変換するメソッド
    /// </summary>
    /// <param name="value">変換するVisibility型の値</param>
    /// <param name="targetType">変換先の型</param>
    /// <param name="parameter">コンバータパラメータ</param>
    /// <param name="culture">カルチャ情報</param>
    /// <returns>変換されたbool型の値</returns>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value is Visibility v && v == Visibility.Visible;
}
/// <summary>
/// The toast host exists only once content has a Grid in its visual tree, so toast calls before
/// that return false or null.
/// </summary>
public class CWindowBase : Window
{
    /// <summary>
    /// One service per window, pointed at this window's presenter once EnsureSnackbarPresenter
    /// creates it.
    /// </summary>
    private readonly Wpf.Ui.SnackbarService snackbarService = new();
    /// <summary>
    /// Null until a Grid is found; after that it is reused for the window's lifetime.
    /// </summary>
    private Wpf.Ui.Controls.SnackbarPresenter? snackbarPresenter;

    /// <summary>
    /// True while the presenter holds a snackbar; HideSnackbar compares against the same Content
    /// value.
    /// </summary>
    protected bool IsSnackbarVisible => snackbarPresenter?.Content != null;

    /// <summary>
    /// Called from the presenter on every Content change, both when a toast appears and when it is
    /// cleared, so overrides can read IsSnackbarVisible to react.
    /// </summary>
    protected virtual void OnSnackbarContentChanged()
    {
    }

    #region ウィンドウサイズ・位置補正処理

    /// <summary>
    /// [プロパティ] ウィンドウの最大化を禁止した場合、ウィンドウのX座標を返す
    /// </summary>
    public double RealLeft
    {
        // While maximized this reports 0 instead of Left; RealTop below follows the same rule with
        // Top.
        get
        {
            if (WindowState != WindowState.Maximized)
            {
                return Left;
            }
            else
            {
                return 0;
            }
        }
    }
    /// <summary>
    /// [プロパティ] ウィンドウの最大化を禁止した場合、ウィンドウのY座標を返す
    /// </summary>
    public double RealTop
    {
        get
        {
            if (WindowState != WindowState.Maximized)
            {
                return Top;
            }
            else
            {
                return 0;
            }
        }
    }
    /// <inheritdoc />
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Running after the first render means the content's visual tree can already hold the Grid
        // that the presenter is inserted into.
        EnsureSnackbarPresenter();
    }

    internal bool TryShowSnackbar(string message, ControlAppearance appearance, TimeSpan timeout)
    {
        var presenter = EnsureSnackbarPresenter();
        // Returns false instead of showing anything when there is no host or the window is hidden,
        // telling the caller nothing was displayed.
        if (presenter is null || !IsVisible)
        {
            return false;
        }

        // If the same message text is already on screen, it counts as shown and is not shown a
        // second time.
        if (Equals((presenter.Content as System.Windows.Controls.ContentControl)?.Content, message))
        {
            return true;
        }

        // The service creates the snackbar inside the presenter. The shared message template is
        // then applied to its content control, so the text is styled like ShowActionSnackbar's.
        snackbarService.Show(null, message, appearance, null, timeout);
        if (snackbarPresenter.Content is System.Windows.Controls.ContentControl contentControl)
        {
            contentControl.ContentTemplate = (System.Windows.DataTemplate)FindResource("AppSnackbarMessageTemplate");
        }
        return true;
    }

    internal Wpf.Ui.Controls.Snackbar? ShowActionSnackbar(string message, string actionText, Action action, TimeSpan timeout)
    {
        var presenter = EnsureSnackbarPresenter();
        if (presenter is null || !IsVisible)
        {
            return null;
        }

        // Built directly on the presenter instead of through the service, so the caller gets the
        // Snackbar back and can later pass it to HideSnackbar.
        var snackbar = new Wpf.Ui.Controls.Snackbar(presenter)
        {
            Appearance = ControlAppearance.Light,
            Timeout = timeout,
            IsCloseButtonEnabled = true
        };

        // Two columns: the message stretches in the first and the action button sizes to its
        // content in the second.
        var content = new System.Windows.Controls.Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var messageContent = new System.Windows.Controls.ContentControl
        {
            Content = message,
            ContentTemplate = (System.Windows.DataTemplate)FindResource("AppSnackbarMessageTemplate"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // The message takes its text colour from the snackbar's ContentForeground through this
        // binding.
        messageContent.SetBinding(System.Windows.Controls.Control.ForegroundProperty, new System.Windows.Data.Binding("ContentForeground") { Source = snackbar });

        var button = new Wpf.Ui.Controls.Button
        {
            Content = actionText,
            Appearance = ControlAppearance.Secondary,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // A click closes this toast first and only then runs the caller's action.
        button.Click += (_, _) =>
        {
            HideSnackbar(snackbar);
            action();
        };
        System.Windows.Controls.Grid.SetColumn(button, 1);

        content.Children.Add(messageContent);
        content.Children.Add(button);
        snackbar.Content = content;
        snackbar.Show(true);
        return snackbar;
    }

    internal void HideSnackbar(Wpf.Ui.Controls.Snackbar snackbar)
    {
        // Only the snackbar currently in the presenter is hidden; a null, stale or never-shown one
        // is ignored, so an older toast cannot close a newer one.
        if (snackbar is null || snackbarPresenter?.Content != snackbar)
        {
            return;
        }

        snackbarPresenter.HideCurrent();
    }

    /// <summary>
    /// Searches the window content for the first Grid and adds the presenter there. When content is
    /// not a visual or has no Grid yet, it returns null and tries again on the next call.
    /// </summary>
    private Wpf.Ui.Controls.SnackbarPresenter? EnsureSnackbarPresenter()
    {
        if (snackbarPresenter is not null)
        {
            return snackbarPresenter;
        }

        var root = FindOverlayGrid(Content as System.Windows.DependencyObject);
        if (root is null)
        {
            return null;
        }

        // The subclass reports Content changes to OnSnackbarContentChanged; toasts sit top-centre,
        // 48 units below the top edge and no wider than 600.
        snackbarPresenter = new WindowSnackbarPresenter
        {
            ContentChanged = OnSnackbarContentChanged,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(16, 48, 16, 16),
            MaxWidth = 600
        };
        System.Windows.Controls.Grid.SetRow(snackbarPresenter, 0);
        System.Windows.Controls.Grid.SetColumn(snackbarPresenter, 0);
        // Spanning every row and column (at least one each) lets the presenter overlay the whole
        // Grid whatever its layout, and the maximum Z-index keeps it above its siblings.
        System.Windows.Controls.Grid.SetRowSpan(snackbarPresenter, Math.Max(1, root.RowDefinitions.Count));
        System.Windows.Controls.Grid.SetColumnSpan(snackbarPresenter, Math.Max(1, root.ColumnDefinitions.Count));
        System.Windows.Controls.Panel.SetZIndex(snackbarPresenter, int.MaxValue);
        root.Children.Add(snackbarPresenter);
        // The service is connected only after the presenter is in the tree, and TryShowSnackbar
        // calls it only after a non-null presenter is returned.
        snackbarService.SetSnackbarPresenter(snackbarPresenter);
        return snackbarPresenter;
    }

    private sealed class WindowSnackbarPresenter : Wpf.Ui.Controls.SnackbarPresenter
    {
        internal Action? ContentChanged { get; set; }

        /// <summary>
        /// Only changes of ContentProperty are forwarded; all other property changes just go to the
        /// base class.
        /// </summary>
        protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ContentProperty)
            {
                ContentChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// An element that is itself a Grid is returned at once, so a Grid root wins over nested ones.
    /// Otherwise children are searched depth-first in order, and the first Grid on any branch is
    /// returned.
    /// </summary>
    private static System.Windows.Controls.Grid? FindOverlayGrid(System.Windows.DependencyObject? element)
    {
        if (element is System.Windows.Controls.Grid grid)
        {
            return grid;
        }

        if (element is null)
        {
            return null;
        }

        var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(element);
        for (var i = 0; i < childCount; i++)
        {
            var result = FindOverlayGrid(System.Windows.Media.VisualTreeHelper.GetChild(element, i));
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    /// <inheritdoc />
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // A maximized window is left alone. In every other case, size and position are replaced by
        // AutoFixWindowPosition's result, which equals the input when the window already fits.
        if (WindowState == WindowState.Maximized)
        {
            return;
        }

        try
        {
            var pos = AutoFixWindowPosition(Left, Top, Width, Height);
            Left = pos.Left;
            Top = pos.Top;
            Width = pos.Width;
            Height = pos.Height;
        }
        catch (Exception ex)
        {
            // A failure only logs a warning and the exception, and the window keeps its requested
            // bounds.
            ClsLog.Warn("ウィンドウ位置の補正をスキップしました: " + ex.Message);
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// ウィンドウ名に一致する表示中のウィンドウを取得する。
    /// </summary>
    /// <param name="windowName">検索する対象のウィンドウ名</param>
    protected static Window GetInstance(string windowName)
    {
        // Application.Windows is read through Dispatcher.Invoke, which blocks the caller until the
        // search finishes on the UI thread. Null is returned when no window matches.
        Window? ret = null;

        Func<Window?> func = () =>
        {
            foreach (Window window in App.Current.Windows)
            {
                // Each window's ToString text is compared with exact, case-sensitive equality.
                if (window.ToString().Equals(windowName))
                {
                    return window;
                }
            }

            return null;
        };

        App.Current.Dispatcher.Invoke(() =>
        {
            ret = func();
        });

        return ret;
    }
    // ウィンドウのサイズや位置の自動補正をする関数
    /// <summary>
    /// ウィンドウの位置とサイズをディスプレイ内に収まるよう補正する
    /// </summary>
    /// <param name="left">ウィンドウの左座標</param>
    /// <param name="top">ウィンドウの上座標</param>
    /// <param name="width">ウィンドウの幅</param>
    /// <param name="height">ウィンドウの高さ</param>
    /// <returns>補正後のウィンドウ情報</returns>
    public System.Windows.Rect AutoFixWindowPosition(double left, double top, double width, double height)
    {
        // WinformsだとPixel、WPFだとDeviceIndependentPixelで計算するため、スケールで割る
        var dpiInfo = VisualTreeHelper.GetDpi(this);
        // A DPI scale of 0 is treated as 1 so the divisions below never divide by zero. This
        // window's scale is used for every monitor.
        var scaleX = dpiInfo.DpiScaleX > 0 ? dpiInfo.DpiScaleX : 1;
        var scaleY = dpiInfo.DpiScaleY > 0 ? dpiInfo.DpiScaleY : 1;

        // いずれかのディスプレイ内に収まっていたら、何もしない
        if (!IsVisibleWithDpi(left, top, width, height, scaleX, scaleY))
        {
            // 画面からはみ出していたら、プライマリ画面の作業領域内に収めて中央に表示する
            var screen = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            // Worked example at scale 1.5 with a 1920×1040 pixel work area at the origin: maxWidth
            // is 1280 and maxHeight about 693.3 units.
            var maxWidth = screen.Width / scaleX;
            var maxHeight = screen.Height / scaleY;
            var screenLeft = screen.Left / scaleX;
            var screenTop = screen.Top / scaleY;

            // A window wider than the work area is shrunk to it and pinned to the left edge, so a
            // window 1400 wide becomes 1280 wide at left 0.
            if (maxWidth < width)
            {
                width = maxWidth;
                left = screenLeft;
            }
            else
            {
                // Otherwise it is centred: an 800-wide window gets left (1280 − 800) / 2 = 240.
                // Height follows the same rule, so a window 600 tall gets top of about 46.7.
                left = screenLeft + (maxWidth - width) / 2;
            }

            if (maxHeight < height)
            {
                height = maxHeight;
                top = screenTop;
            }
            else
            {
                top = screenTop + (maxHeight - height) / 2;
            }
        }

        return new System.Windows.Rect(left, top, width, height);
    }
    /// <summary>
    /// 座標・サイズがディスプレイ内に収まっているかを判定する
    /// </summary>
    /// <param name="left">ウィンドウの左座標</param>
    /// <param name="top">ウィンドウの上座標</param>
    /// <param name="width">ウィンドウの幅</param>
    /// <param name="height">ウィンドウの高さ</param>
    /// <param name="scaleX">X軸スケールの補正値</param>
    /// <param name="scaleY">Y軸スケールの補正値</param>
    /// <returns>ディスプレイ内に収まっていればTrue、収まっていなければFalse</returns>
    public bool IsVisibleWithDpi(double left, double top, double width, double height, double scaleX, double scaleY)
    {
        // ウィンドウのサイズ・座標から四角形を作る
        var rect = new System.Drawing.Rectangle((int)(left * scaleX), (int)(top * scaleY), (int)(width * scaleX), (int)(height * scaleY));
        // The rectangle is built in device pixels with truncation. It counts as visible only if it
        // lies wholly inside one screen's work area, so a window straddling two monitors is
        // treated as off screen.
        var containingScreen = Array.Find(System.Windows.Forms.Screen.AllScreens, (System.Windows.Forms.Screen screen) =>
        {
            // 全ディスプレイを走査し、表示領域に収まるかを確認する
            return screen.WorkingArea.Contains(rect);
        });
        return containingScreen != null;
    }
    #endregion
}
public partial class SplashScreen : System.Windows.Window
{
    public SplashScreen()
    {
        // A failing InitializeComponent is logged at Info with only its message, and construction
        // still completes.
        try
        {
            this.InitializeComponent();
        }
        catch (Exception ex)
        {
            ZalreLia.Infrastructure.Logging.ClsLog.Info(string.Format(ex.Message));
        }
    }

    public void BringToFront()
    {
        // A hidden splash is left as it is.
        if (!IsVisible)
            return;

        // Topmost stays true after this call, so the splash stays above other windows until it
        // closes or Topmost is reset.
        Topmost = true;
        Activate();
    }
}

public partial class UserControlChannelLite : System.Windows.Controls.UserControl
{
    private MainWindow mainWindow;
    public const string NameControl = "ItemChannel";
    /// <summary>
    /// The main window is kept for the control's lifetime; every guard and navigation step below
    /// goes through it.
    /// </summary>
    public UserControlChannelLite(MainWindow _mainWindow)
    {
        InitializeComponent();
        mainWindow = _mainWindow;
        // The invite-code box starts with English input, so digits are typed directly.
        System.Windows.Input.InputLanguageManager.SetInputLanguage(TxtPincode, System.Globalization.CultureInfo.CreateSpecificCulture("en"));
    }

    private void Button_ClickHandle(object sender, RoutedEventArgs e)
    {
        // Error text and border are reset first, so a message from an earlier attempt never stays
        // beside a new result.
        TxtError.Visibility = Visibility.Collapsed;
        TxtPincode.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "AppBorderBrush");

        // Checks run in this order: an existing transcription board, network availability, then
        // the token. The first failure shows its message and stops before any API call.
        if (mainWindow.IsPrimaryTranscriptionBoardAvailable)
        {
            PopupHelper.ShowMessage(MessageDefault.MeetingParticipatedErrorForLiteVer);
            return;
        }

        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }

        if (!TokenEx.CheckToken(mainWindow.ApiContext, false))
        {
            mainWindow.OpenAlertTimeout();
            return;
        }

        // The meeting is looked up with the typed code. The result's Success, StatusCode, Message
        // and Data decide which of the four branches below runs.
        var MeetingInfo = mainWindow.ApiContext.MeetingsLiteVerion.GetCall("{0}", TxtPincode.Text);
        // Only a successful call with HTTP 200 opens the streaming panel, passing the meeting id
        // and name, the current user code and an empty last argument.
        if(MeetingInfo.Success && MeetingInfo.StatusCode == System.Net.HttpStatusCode.OK)
        {
            var mesetingId = MeetingInfo.Data.meeting_id;
            var item = (System.Windows.Controls.Button)sender;
            TxtError.Visibility = Visibility.Collapsed;
            TxtPincode.BorderBrush = new BrushConverter().ConvertFromString("#000000") as System.Windows.Media.Brush;
            ClsLog.Info(string.Format("招待コード認証 OK パネル画面を表示します。"));
            mainWindow.OpenStreamingPanel(mesetingId, AppContext.User.UserCode, MeetingInfo.Data.meeting_name, "");
        }
        else if(MeetingInfo.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
        {
            // A 407 status gets the proxy-authentication popup instead of the generic message.
            PopupHelper.ShowProxyAuthenticationRequiredMessage(null);
        }
        else if (MeetingInfo.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            // A 400 status shows the server message inline, marks the box with the validation
            // brush and clears it so a new code can be typed.
            TxtBError.Text = MeetingInfo.Message;
            TxtError.Visibility = Visibility.Visible;
            TxtPincode.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "AppValidationErrorBrush");
            TxtPincode.Text = "";
        }
        else
        {
            // Any other outcome, including a failed call with an unlisted status, falls back to a
            // generic message shown with the main window.
            PopupHelper.ShowMessage(MessageDefault.ChannelLiteMessage,mainWindow);
        }
    }
    /// <summary>
    /// True only when every character is a digit or a control character; an empty string also
    /// returns true.
    /// </summary>
    private bool IsTextAllowed(string text) => Array.TrueForAll(text.ToCharArray(), (char c) => char.IsDigit(c) || char.IsControl(c));
    private void PreviewTextInputHandler(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Text that is neither numeric nor Enter switches the current input language to US English
        // for the keystrokes that follow.
        if (!e.Text.IsNumber() && !e.Text.Equals("\r"))
        {
            System.Windows.Forms.InputLanguage.CurrentInputLanguage = System.Windows.Forms.InputLanguage.FromCulture(new System.Globalization.CultureInfo("en-US"));
            e.Handled = false;
        }
        // This line decides the result: "7" and "\r" are let through, while "a" is blocked.
        e.Handled = !IsTextAllowed(e.Text);
    }

    /// <summary>
    /// All pasting is cancelled, so text only gets in by typing, which the preview handler filters.
    /// </summary>
    private void PastingHandler(object sender, System.Windows.DataObjectPastingEventArgs e) => e.CancelCommand();

    /// <summary>
    /// 新規のチャンネルで会議を開始する
    /// </summary>
    private void ClickCreateNewMeetingChannel(object sender, System.Windows.RoutedEventArgs e)
    {
        // The same guards as joining, except that the token step uses HasSessionToken rather than
        // CheckToken.
        if (mainWindow.IsPrimaryTranscriptionBoardAvailable)
        {
            PopupHelper.ShowMessage(MessageDefault.MeetingParticipatedErrorForLiteVer);
            return;
        }

        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }

        if (!TokenEx.HasSessionToken())
        {
            mainWindow.OpenAlertTimeout();
            return;
        }
        // The button is disabled during the synchronous create call so it cannot be clicked again,
        // and the finally block enables it again even if creation or ShowResult throws.
        NewMeetingChannelBtn.IsEnabled = false;
        try
        {
            // The service result goes straight to ShowResult together with the main window.
            var result = ZalreLia.Services.Meetings.ChannelMeetingService.CreateNewMeetingChannel(mainWindow.ApiContext, false);
            ZalreLia.UI.Shared.MeetingCreationUi.ShowResult(mainWindow, result);
        }
        finally
        {
            NewMeetingChannelBtn.IsEnabled = true;
        }
    }

}
