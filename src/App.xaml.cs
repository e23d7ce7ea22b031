using NAudio.CoreAudioApi;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Markup;
using System.Windows.Threading;
using Windows.ApplicationModel.Activation;
using ZalreLia.Audio.Capture;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Infrastructure.Windows;
using ZalreLia.Models;
using ZalreLia.Network.Proxy;
using ZalreLia.Properties;
using ZalreLia.Services.AI;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Settings;
using ZalreLia.Services.Time;
using ZalreLia.Services.Updates;
using ZalreLia.UI.Shared;
using Color = System.Windows.Media.Color;
using ExitEventArgs = System.Windows.ExitEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using StartupEventArgs = System.Windows.StartupEventArgs;
using WindowsApplication = System.Windows.Application;
using WindowsFormsApplication = System.Windows.Forms.Application;
using WindowsPadding = System.Windows.Forms.Padding;

namespace ZalreLia;

public class App : WindowsApplication
{
    private sealed class WindowSizeInfo
    {
        public double Top;

        public double Left;

        public double Width;

        public double Height;
    }

    private const string PipeName = "FenveRix";

    private Login? loginWindow;

    private MainWindow? mainWindow;

    private readonly WindowSizeInfo loginWindowSize = new WindowSizeInfo();

    private readonly WindowSizeInfo mainWindowSize = new WindowSizeInfo();

    private bool isConfirmVersionUp = true;

    private readonly Stopwatch startupStopwatch = new Stopwatch();

    private SplashScreen? startupSplashScreen;

    private static Mutex? singleInstanceMutex;

    private static readonly string MutexName = "Global\\FenveRix_SingleInstance";

    private CancellationTokenSource? _pipeCts;

    private Task? _pipeServerTask;

    private int _duplicateNotifyGate;

    private CancellationTokenSource? _forcedShutdownCts;

    private bool restartRequested;

    private const string RestartArgument = "--restart";

    private const string StartupArgument = "--startup";

    private NotifyIcon? trayIcon;

    private Icon? trayDrawingIcon;

    private bool startHiddenInTray;

    private bool automaticLoginPending;

    private bool showMainWindowWhenReady;

    private bool _contentLoaded;

    public static MMDeviceEnumerator? DeviceEnumerator { get; private set; }

    internal static AudioDeviceNotificationClient? Notification { get; private set; }

    public static bool IsAppExitRequested { get; private set; }

    /// <summary>Caption of the application's own message boxes.</summary>
    public static string AppTitle => ZalreLia.Properties.Resources.MainWindowTitle;
    /// <summary>
    /// WinForms ContextMenuStrip の Region を現在のサイズ（DPI に応じた角丸半径）の角丸矩形で更新する。
    /// Recompute region from current layout size; safe to call repeatedly.
    /// </summary>
    private static void ApplyTrayMenuRegion(ContextMenuStrip menu)
    {
        if (menu.Width <= 0 || menu.Height <= 0)
        {
            return;
        }

        int cornerRadius = TrayMenuRenderer.GetCornerRadius(menu);
        using GraphicsPath path = TrayMenuRenderer.CreateRoundedRectangle(menu.ClientRectangle, cornerRadius);
        Region previousRegion = menu.Region;
        menu.Region = new Region(path);
        if (previousRegion != null)
        {
            previousRegion.Dispose();
        }
    }

    private sealed class TrayMenuRenderer : ToolStripSystemRenderer
    {
        private static readonly System.Drawing.Color MenuBackgroundColor = System.Drawing.Color.White;

        private static readonly System.Drawing.Color HoverColor = System.Drawing.Color.FromArgb(232, 232, 232);

        private static readonly System.Drawing.Color MenuBorderColor = System.Drawing.Color.FromArgb(178, 186, 182);

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            e.Graphics.Clear(MenuBackgroundColor);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (!e.Item.Selected)
            {
                base.OnRenderMenuItemBackground(e);
                return;
            }
            using (SolidBrush brush = new SolidBrush(HoverColor))
            {
                using (GraphicsPath path = CreateRoundedRectangle(new Rectangle(3, 1, Math.Max(0, e.Item.Width - 6), Math.Max(0, e.Item.Height - 2)), 4))
                {
                    GraphicsState state = e.Graphics.Save();
                    try
                    {
                        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        e.Graphics.FillPath(brush, path);
                    }
                    finally
                    {
                        e.Graphics.Restore(state);
                    }
                }
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = System.Drawing.Color.Black;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            int borderWidth = Math.Max(1, (int)Math.Round(e.ToolStrip.DeviceDpi / 96.0));
            Rectangle borderBounds = e.ToolStrip.ClientRectangle;
            borderBounds.Inflate(-borderWidth, -borderWidth);
            using GraphicsPath borderPath = CreateRoundedRectangle(borderBounds, Math.Max(1, GetCornerRadius(e.ToolStrip) - borderWidth));
            using GraphicsPath outerPath = new GraphicsPath(FillMode.Alternate);
            outerPath.AddRectangle(e.ToolStrip.ClientRectangle);
            outerPath.AddPath(borderPath, connect: false);
            using SolidBrush brush = new SolidBrush(MenuBorderColor);
            GraphicsState state = e.Graphics.Save();
            try
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
                e.Graphics.FillPath(brush, outerPath);
            }
            finally
            {
                e.Graphics.Restore(state);
            }
        }

        internal static int GetCornerRadius(ToolStrip menu)
        {
            return Math.Max(4, (int)Math.Round(6.0 * menu.DeviceDpi / 96.0));
        }

        internal static GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            if (diameter <= 0)
            {
                return path;
            }

            Rectangle arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
            path.AddArc(arc, 180f, 90f);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270f, 90f);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0f, 90f);
            arc.X = bounds.Left;
            path.AddArc(arc, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }

    public App()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        base.Dispatcher.UnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        ClsLog.Setup();
    }

    private static Dictionary<string, string> ParseQueryStringCompat(string query)
    {
        Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
        {
            return dictionary;
        }

        string[] array = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (string text in array)
        {
            string[] array2 = text.Split('=', 2, StringSplitOptions.None);
            string key = Uri.UnescapeDataString(array2[0]);
            string value = ((array2.Length > 1) ? Uri.UnescapeDataString(array2[1]) : string.Empty);
            dictionary[key] = value;
        }

        return dictionary;
    }

    private static bool PreventDuplicateApp()
    {
        Process currentProcess = Process.GetCurrentProcess();
        Process? runningProcess = Process.GetProcesses()
            .FirstOrDefault(process => process.Id != currentProcess.Id && process.ProcessName.Equals(currentProcess.ProcessName, StringComparison.Ordinal));

        if (runningProcess != null)
        {
            ClsLog.Info("Nimboデスクトップ字幕を重複して起動させようとしています");
            NativeMethods.SetForegroundWindow(runningProcess.MainWindowHandle);
            (System.Windows.Application.Current as App)?.SendNotificationMainWindow();
            return true;
        }
        return false;
    }

    private void StartPipeServer()
    {
        if (_pipeServerTask != null && !_pipeServerTask.IsCompleted)
        {
            return;
        }

        _pipeCts = new CancellationTokenSource();
        CancellationToken token = _pipeCts.Token;

        _pipeServerTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using NamedPipeServerStream server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    using StreamReader reader = new StreamReader(server);
                    string? command = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (string.Equals(command, "NotifyDuplicate", StringComparison.Ordinal))
                    {
                        TryNotifyDuplicateOnUI();
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException ex)
                {
                    ClsLog.Warn("Pipe server IO error: " + ex.Message);
                    await Task.Delay(200, token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                    await Task.Delay(500, token).ConfigureAwait(false);
                }
            }
        }, token);
    }

    private void TryNotifyDuplicateOnUI()
    {
        // Prevent spamming popups when duplicate app launch events repeat.
        if (Interlocked.Exchange(ref _duplicateNotifyGate, 1) == 1)
        {
            return;
        }

        _ = Task.Delay(5000).ContinueWith(_ => Interlocked.Exchange(ref _duplicateNotifyGate, 0));

        base.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                ShowApplicationWindow();
                if (automaticLoginPending)
                {
                    return;
                }

                Window? ownerWindow = GetSafeOwnerWindow();
                if (ownerWindow is CWindowBase cWindowBase)
                {
                    CWarningMsg cWarningMsg = new CWarningMsg(cWindowBase);
                    cWarningMsg.txtMessage.Text = ZalreLia.Properties.Resources.DuplicateAppNotification;
                    DispatcherTimer timer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(5L)
                    };
                    timer.Tick += delegate
                    {
                        try
                        {
                            if (cWarningMsg.IsVisible)
                            {
                                cWarningMsg.Close();
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            timer.Stop();
                        }
                    };
                    cWarningMsg.Show();
                    timer.Start();
                    return;
                }

                await AppDialogService.ShowMessageAsync(ZalreLia.Properties.Resources.DuplicateAppNotification, ownerWindow, null, PipeName);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                try
                {
                    MessageBox.Show(ZalreLia.Properties.Resources.DuplicateAppNotification, PipeName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                catch
                {
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Normal);
    }

    private Window? GetSafeOwnerWindow()
    {
        if (mainWindow is { IsLoaded: true, IsVisible: true })
        {
            return mainWindow;
        }

        if (loginWindow is { IsLoaded: true, IsVisible: true })
        {
            return loginWindow;
        }

        global::System.Collections.Generic.List<Window>? windows = global::System.Windows.Application.Current?.Windows?.OfType<Window>().Where(w => w is { IsLoaded: true, IsVisible: true }).ToList();
        if (windows != null && windows.Count > 0)
        {
            return windows.FirstOrDefault(w => w.IsActive) ?? windows[0];
        }

        if (System.Windows.Application.Current?.MainWindow != null && System.Windows.Application.Current.MainWindow.IsLoaded)
        {
            return System.Windows.Application.Current.MainWindow;
        }

        return null;
    }

    private void SendNotificationMainWindow()
    {
        try
        {
            using NamedPipeClientStream stream = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.Out
            );

            stream.Connect(5000);
            using StreamWriter writer = new StreamWriter(stream);
            writer.WriteLine("NotifyDuplicate");
            writer.Flush();
        }
        catch (Exception ex)
        {
            ClsLog.Info(ex.Message);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        HandleException(e.Exception, "UI スレッド");
        e.Handled = true;
    }

    private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        ClsLog.Error(e.Exception?.Flatten());
        e.SetObserved();
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        HandleException(e.ExceptionObject as Exception, "未処理例外");
    }

    private void HandleException(Exception? e, string sourceName)
    {
        if (e == null || (mainWindow != null && mainWindow.IsExit))
        {
            return;
        }

        if (!string.IsNullOrEmpty(e.Message) && e.Message.Contains("Stream removed"))
        {
            return;
        }

        if (IsBenignTerminationException(e))
        {
            ClsLog.Warn($"想定内例外を抑止しました ({sourceName}): {e}");
            return;
        }

        ClsLog.Fatal("未処理例外 (" + sourceName + ")", e);
        string message = "申し訳ありません。\nお使いのアプリケーションは異常を検知したため終了します。";
        System.Windows.Application.Current.Dispatcher.Invoke(delegate
        {
            AppDialogService.ShowFatalError(message);
        });
        Environment.Exit(1);
    }

    private static bool IsBenignTerminationException(Exception? e)
    {
        if (e is null)
        {
            return false;
        }

        string message = e.Message ?? string.Empty;
        if (message.Contains("Client is already disposed, stopping not possible", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (message.Contains("CancellationTokenSource has been disposed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("gRPC call disposed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("call canceled", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("call cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (e is AggregateException aggregateException)
        {
            var inner = aggregateException.Flatten().InnerExceptions;
            return inner.Count > 0 && inner.All(IsBenignTerminationException);
        }

        if (e is OperationCanceledException or TaskCanceledException)
        {
            return true;
        }

        if (e is SocketException socketException)
        {
            switch (socketException.SocketErrorCode)
            {
                case SocketError.OperationAborted:
                case SocketError.Interrupted:
                case SocketError.ConnectionAborted:
                case SocketError.Shutdown:
                    return true;
            }
        }

        if (e is IOException or WebException)
        {
            string innerMessage = e.Message ?? string.Empty;
            if (innerMessage.Contains("I/O 処理は中止されました。") ||
                innerMessage.Contains("I/O operation has been aborted", StringComparison.OrdinalIgnoreCase) ||
                innerMessage.Contains("Client is already disposed, stopping not possible", StringComparison.OrdinalIgnoreCase) ||
                innerMessage.Contains("thread exit or an application request", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return IsBenignTerminationException(e.InnerException);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        try
        {
            startupStopwatch.Restart();
            LogStartupPhase("OnStartup started");
            IsAppExitRequested = false;
            // Keep the app alive when meeting/pairing windows close; only explicit
            // Shutdown (exit request) should terminate the process.
            base.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            startHiddenInTray = IsStartupLaunch(e.Args);
            singleInstanceMutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
            bool isRestartLaunch = e.Args?.Any((string argument) => string.Equals(argument, RestartArgument, StringComparison.OrdinalIgnoreCase)) == true;
            bool hasHandle = !createdNew && isRestartLaunch && singleInstanceMutex.WaitOne(TimeSpan.FromSeconds(5L));
            if (!createdNew && !hasHandle)
            {
                PreventDuplicateApp();
                System.Windows.Application.Current.Shutdown();
                return;
            }
            PackageUpdateMonitor.Instance.Start();
            await PackagedMigrationService.ProtectLegacyDataAsync();
            StartPipeServer();
            if (e.Args != null && e.Args.Length != 0)
            {
                string arg = e.Args[0];
                int qIndex = arg.IndexOf('?');
                if (qIndex >= 0 && qIndex < arg.Length - 1)
                {
                    var dictionary = ParseQueryStringCompat(arg.Substring(qIndex + 1));
                    foreach (KeyValuePair<string, string> item in dictionary)
                    {
                        ClsLog.Info("Launch parameter detected: " + item.Key);
                        if (item.Key == "meetingId")
                        {
                            DeepLinkInfo.MeetingId = EncryptionHelper.decrypt2(item.Value, "<DEEP_LINK_DECRYPTION_KEY>");
                        }

                        if (item.Key == "gCode")
                        {
                            DeepLinkInfo.GroupCode = EncryptionHelper.decrypt2(item.Value, "<DEEP_LINK_DECRYPTION_KEY>");
                        }
                    }
                }
            }

            ClsLog.Info("Nimboデスクトップ字幕" + AppConfig.GetVersionStr() + "を起動します");
            base.OnStartup(e);
            Wpf.Ui.Appearance.ApplicationAccentColorManager.Apply(Color.FromRgb(0x2D, 0x95, 0x7C), Wpf.Ui.Appearance.ApplicationTheme.Light, false, false);
            LogStartupPhase("Wpf.Ui accent applied");

            InitializeTrayIcon();

            // プロキシ認証要求とユーザー通知の表示を UI 側へ委譲する。
            ChatGPTManage.ProxyAuthenticationRequiredHandler = (string requestUrl) =>
            {
                UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage(requestUrl, isSelfSecretFailure: false);
            };
            ChatGPTManage.UserNotificationHandler = UI.Shared.PopupHelper.ShowMessage;

            RecoverySystemFiles.RecoveryJsonFille(AppConfig.RecommendationEmailPath);
            RecoverySystemFiles.RecoveryJsonFille(AppConfig.RecommendationGroupIdPath);
            RecoverySystemFiles.RecoveryJsonFille(AppConfig.MeetingPasswordPath);
            ChatGPTManage.CreatePrompt(AppConfig.PromptPath);

            // Limit WPF data binding tracing to critical messages only.
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level = System.Diagnostics.SourceLevels.Critical;

            AppContext.Initialize();
            LogStartupPhase("Persistent settings loaded");

            _ = WindowsStartupRegistrationService.IsEnabledAsync();

            ProxyManager.Initialize();
            LogStartupPhase("Proxy settings initialized");

            if (!Login.IsConnectedToInternet())
            {
                PopupHelper.ShowMessage("※ネットワークに接続されていないため、ログインできません。\nアプリケーションを終了します。");
                System.Windows.Application.Current.Shutdown();
                return;
            }
            TimeManager.Init();
            var loginInfo = RecommendationHelper.ReadLoginInfo(AppConfig.LoginInfoPath);
            bool canLoginAutomatically = LoginIdentityPolicy.CanAutomaticallyLogin(
                loginInfo,
                LoginIdentityPolicy.CurrentScope());
            startHiddenInTray &= canLoginAutomatically;
            automaticLoginPending = canLoginAutomatically;
            if (canLoginAutomatically && !startHiddenInTray)
            {
                ShowStartupSplash();
            }
            loginWindow = new Login();
            loginWindow.LoginWindowCompleted += HandleLoginWindowCompleted;
            loginWindow.IsVisibleChanged += HandleLoginWindowVisibilityChanged;
            LogStartupPhase("Login window constructed");
            PrepareLoginWindow();
            if (!canLoginAutomatically)
            {
                if (!string.IsNullOrWhiteSpace(loginInfo?.GroupCode))
                {
                    loginWindow.RequireIdentityConfirmation();
                }
            }
            if (canLoginAutomatically)
            {
                _ = RunAutomaticLoginAsync(loginWindow, loginInfo);
            }
            else
            {
                loginWindow.Show();
                LogStartupPhase("Login window displayed");
            }
            DeviceEnumerator = new MMDeviceEnumerator();
            Notification = new AudioDeviceNotificationClient(DeviceEnumerator);
            DeviceEnumerator.RegisterEndpointNotificationCallback(Notification);
            AudioDeviceSettingsService.Instance.Initialize();
            LogStartupPhase("Audio device monitoring initialized");
            _ = Dispatcher.InvokeAsync(() => PackagedMigrationService.CompleteAsync(e.Args), DispatcherPriority.ApplicationIdle);
            ClsLog.Info("Nimboデスクトップ字幕" + AppConfig.GetVersionStr() + "を起動しました");
        }
        catch (Infrastructure.Storage.SettingsLoadException)
        {
            AppContext.StopSettingsAutoSave();
            System.Windows.MessageBox.Show(ZalreLia.Properties.Resources.ResourceManager.GetString("SettingsLoadFailedMessage", ZalreLia.Properties.Resources.Culture), ZalreLia.Properties.Resources.ResourceManager.GetString("SettingsLoadFailedTitle", ZalreLia.Properties.Resources.Culture), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Stop);

            System.Windows.Application.Current.Shutdown();

        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            System.Windows.Application.Current.Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        CleanupApplicationTemporaryFiles();
        IsAppExitRequested = true;
        PackageUpdateMonitor.Instance.Dispose();
        PostLoginInitializationService.Cancel();
        AppContext.StopSettingsAutoSave();

        try
        {
            if (loginWindow != null)
            {
                loginWindow.LoginWindowCompleted -= HandleLoginWindowCompleted;
                loginWindow.IsVisibleChanged -= HandleLoginWindowVisibilityChanged;
            }

            if (mainWindow != null)
            {
                mainWindow.MainWindowCompleted -= HandleMainWindowCompleted;
                mainWindow.MainWindowDisplaySuccess -= HandleMainWindowDisplaySuccess;
                mainWindow.Dispose();
            }

            trayIcon?.ContextMenuStrip?.Dispose();
            trayIcon?.Dispose();
            trayIcon = null;
            trayDrawingIcon?.Dispose();
            trayDrawingIcon = null;

            if (DeviceEnumerator != null && Notification != null)
            {
                AudioDeviceSettingsService.Instance.Dispose();
                DeviceEnumerator.UnregisterEndpointNotificationCallback(Notification);
                DeviceEnumerator.Dispose();
            }


            TimeManager.Final();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }

        try
        {
            AppContext.SaveSettings();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }

        try
        {
            _pipeCts?.Cancel();
            try { _pipeServerTask?.Wait(TimeSpan.FromSeconds(1)); } catch (AggregateException) { }
            _pipeCts?.Dispose();
            _pipeCts = null;
            _pipeServerTask = null;

            if (singleInstanceMutex != null)
            {
                try
                {
                    singleInstanceMutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
        finally
        {
            try
            {
                _forcedShutdownCts?.Cancel();
                _forcedShutdownCts?.Dispose();
                _forcedShutdownCts = null;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }
        CleanupApplicationTemporaryFiles();
        if (restartRequested)
        {
            StartRestartedProcess();
        }
        base.OnExit(e);
    }

    private static void CleanupApplicationTemporaryFiles()
    {
        try
        {
            ApplicationTemporaryFiles.Cleanup();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    public static void RequestRestart()
    {
        if (System.Windows.Application.Current is not App app || IsAppExitRequested)
        {
            return;
        }

        AppContext.SaveSettings();
        app.restartRequested = true;
        app.RequestApplicationShutdown();
    }

    public static void RequestApplicationExit()
    {
        if (System.Windows.Application.Current is App app && !IsAppExitRequested)
        {
            app.RequestApplicationShutdown();
        }
    }

    private static void StartRestartedProcess()
    {
        try
        {
            if (PackageIdentity.IsPackaged)
            {
                PackagedApplicationLauncher.Activate();
                ClsLog.Info("Packaged application restart activation requested.");
                return;
            }

            string? processPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(processPath))
            {
                return;
            }

            ProcessStartInfo startInfo = new()
            {
                FileName = processPath,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(processPath) ?? Environment.CurrentDirectory
            };
            if (string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
            {
                startInfo.ArgumentList.Add(typeof(App).Assembly.Location);
            }
            startInfo.ArgumentList.Add(RestartArgument);
            Process.Start(startInfo);
        }
        catch (Exception exception)
        {
            ClsLog.Error(exception);
        }
    }

    private void RequestApplicationShutdown()
    {
        IsAppExitRequested = true;
        if (_forcedShutdownCts == null)
        {
            _forcedShutdownCts = new CancellationTokenSource();
            CancellationToken cancellationToken = _forcedShutdownCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2L), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    Environment.Exit(0);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            }, cancellationToken);
        }
        System.Windows.Application.Current.Shutdown();
    }

    private void HandleLoginWindowCompleted(object? sender, EventArgs e)
    {
        try
        {
            if (!loginWindow!.IsLoginSuccess || loginWindow.IsExit)
            {
                RequestApplicationShutdown();
                return;
            }

            if (loginWindow.IsVisible)
            {
                BackupWindowSize(loginWindow, loginWindowSize);
            }

            isConfirmVersionUp = false;
            if (showMainWindowWhenReady)
            {
                startHiddenInTray = false;
            }
            ShowMainWindow();
        }
        catch (Exception ex)
        {
            ClsLog.Info(ex.Message);
        }
    }

    private void HandleMainWindowCompleted(object? sender, EventArgs e)
    {
        try
        {
            if (mainWindow!.IsExit)
            {
                RequestApplicationShutdown();
                return;
            }

            BackupWindowSize(mainWindow, mainWindowSize);
            ShowLoginWindow();
            mainWindow.Hide();
        }
        catch (Exception ex)
        {
            ClsLog.Info(ex.Message);
        }
    }

    private void HandleMainWindowDisplaySuccess(object? sender, EventArgs e)
    {
        try
        {
            if (loginWindow != null)
            {
                loginWindow.WindowHide();
            }
        }
        catch (Exception ex)
        {
            ClsLog.Info(ex.Message);
        }
    }

    private void PrepareLoginWindow(HttpStatusCode stat = HttpStatusCode.OK, string errMsg = "")
    {
        loginWindow!.Init(isConfirmVersionUp, stat, errMsg);
        SetWindowSize(ref loginWindow, loginWindowSize);
        System.Windows.Application.Current.MainWindow = loginWindow;
    }

    private void ShowLoginWindow(HttpStatusCode stat = HttpStatusCode.OK, string errMsg = "")
    {
        PrepareLoginWindow(stat, errMsg);
        if (!startHiddenInTray)
        {
            loginWindow!.Show();
        }
    }

    private void HandleLoginWindowVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (loginWindow?.IsVisible == true)
        {
            startHiddenInTray = false;
            CloseStartupSplash();
        }
    }

    private void ShowMainWindow()
    {
        EnsureMainWindow();
        LogStartupPhase("Main window initialized");
        mainWindow!.Init(isConfirmVersionUp);
        isConfirmVersionUp = false;
        SetWindowSize(ref mainWindow, mainWindowSize);
        System.Windows.Application.Current.MainWindow = mainWindow;
        if (startHiddenInTray)
        {
            LogStartupPhase("Main window initialized in tray");
            return;
        }
        mainWindow!.Show();
        CloseStartupSplash();
        LogStartupPhase("Main window displayed");
        BringMainWindowToFront();
        mainWindow.Dispatcher.BeginInvoke(
            DispatcherPriority.ApplicationIdle,
            new Action(BringMainWindowToFront));
    }

    private void EnsureMainWindow()
    {
        if (mainWindow is not null)
        {
            return;
        }

        mainWindow = new MainWindow();
        mainWindow.MainWindowCompleted += HandleMainWindowCompleted;
        mainWindow.MainWindowDisplaySuccess += HandleMainWindowDisplaySuccess;
        LogStartupPhase("Main window constructed");
    }

    private void LogStartupPhase(string phase)
    {
        ClsLog.Info($"[StartupTiming] elapsedMs={startupStopwatch.Elapsed.TotalMilliseconds:F0} phase={phase}");
    }

    private void ShowStartupSplash()
    {
        if (startupSplashScreen is null)
        {
            startupSplashScreen = new SplashScreen();
            startupSplashScreen.Closed += delegate
            {
                startupSplashScreen = null;
            };
            startupSplashScreen.Show();
            LogStartupPhase("Splash displayed");
            return;
        }
        startupSplashScreen.BringToFront();
    }

    private void CloseStartupSplash()
    {
        startupSplashScreen?.Close();
        startupSplashScreen = null;
    }

    private async Task RunAutomaticLoginAsync(Login targetLoginWindow, LoginInfo? loginInfo)
    {
        bool isSuccess = false;
        try
        {
            LogStartupPhase("Automatic login started");
            isSuccess = await targetLoginWindow.TryAutomaticLoginAsync(loginInfo);
            LogStartupPhase(isSuccess ? "Automatic login completed" : "Automatic login failed");
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            LogStartupPhase("Automatic login failed with exception");
        }
        finally
        {
            CompleteAutomaticLogin(isSuccess);
            if (!IsAppExitRequested && !targetLoginWindow.IsExit && !startHiddenInTray)
            {
                targetLoginWindow.StartVersionUpNotice();
            }
        }
    }

    private void CompleteAutomaticLogin(bool isSuccess)
    {
        automaticLoginPending = false;
        CloseStartupSplash();
        if (IsAppExitRequested || loginWindow!.IsExit)
        {
            return;
        }

        if (!isSuccess)
        {
            if (!startHiddenInTray || showMainWindowWhenReady)
            {
                ShowApplicationWindow();
            }
        }
    }
    // メイン画面にフォーカスを当てます
    private void BringMainWindowToFront()
    {
        try
        {
            if (mainWindow is null)
            {
                return;
            }

            LayeredWindowPresentation.ClearRetainedFrame(mainWindow);

            if (mainWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                mainWindow.WindowState = System.Windows.WindowState.Normal;
            }

            if (!mainWindow.IsVisible)
            {
                mainWindow.Show();
            }

            mainWindow.Topmost = true;
            mainWindow.Activate();
            mainWindow.Focus();
            mainWindow.Topmost = false;
            mainWindow.Activate();
        }
        catch (Exception ex)
        {
            ClsLog.Info(ex.Message);
        }
    }

    private static bool IsStartupLaunch(string[] args)
    {
        if (args != null && args.Any(argument => string.Equals(argument, StartupArgument, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        try
        {
            return global::Windows.ApplicationModel.AppInstance.GetActivatedEventArgs()?.Kind == ActivationKind.StartupTask;
        }
        catch (Exception exception)
        {
            ClsLog.Info("Startup activation detection unavailable: " + exception.Message);
            return false;
        }
    }

    private void InitializeTrayIcon()
    {
        if (trayIcon is not null)
        {
            return;
        }

        Uri iconUri = new Uri("pack://application:,,,/Resources/App/icon.ico", UriKind.Absolute);
        System.Windows.Resources.StreamResourceInfo? iconStream = GetResourceStream(iconUri);
        if (iconStream?.Stream != null)
        {
            using (iconStream.Stream)
            {
                using Icon sourceIcon = new Icon(iconStream.Stream);
                trayDrawingIcon = (Icon)sourceIcon.Clone();
            }
        }

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Renderer = new TrayMenuRenderer();
        menu.BackColor = System.Drawing.Color.White;
        menu.ForeColor = System.Drawing.Color.Black;
        menu.DropShadowEnabled = false;
        menu.Padding = new WindowsPadding(4);
        menu.Opening += delegate
        {
            ApplyTrayMenuRegion(menu);
        };
        menu.SizeChanged += delegate
        {
            ApplyTrayMenuRegion(menu);
        };
        global::ZalreLia.UI.Shared.TrayMenuShadow.Attach(menu);
        ToolStripItemCollection items = menu.Items;
        items.Add(ZalreLia.Properties.Resources.TrayOpenMainWindow, null, (object? _, EventArgs __) => ExecuteTrayAction(ShowApplicationWindow, "open-main-window"));
        items.Add(ZalreLia.Properties.Resources.TrayExitApplication, null, (object? _, EventArgs __) => ExecuteTrayAction(RequestApplicationShutdown, "exit"));
        trayIcon = new NotifyIcon
        {
            Icon = trayDrawingIcon ?? SystemIcons.Application,
            Text = "Nimbo Desktop Caption",
            ContextMenuStrip = menu,
            Visible = true
        };
        trayIcon.MouseClick += delegate (object? _, MouseEventArgs eventArgs)
        {
            if (eventArgs.Button == MouseButtons.Left)
            {
                ExecuteTrayAction(ShowApplicationWindow, "left-click");
            }
        };
    }

    private void ExecuteTrayAction(Action action, string actionName)
    {
        try
        {
            ClsLog.Info("Tray action queued: " + actionName);
            base.Dispatcher.BeginInvoke(new Action(delegate
            {
                try
                {
                    ClsLog.Info("Tray action executing: " + actionName);
                    action();
                }
                catch (Exception ex)
                {
                    ClsLog.Error($"Tray action failed: {actionName}. {ex}");
                    PopupHelper.ShowMessage(MessageDefault.CommonMessage);
                }
            }));
        }
        catch (Exception ex)
        {
            ClsLog.Error($"Tray action could not be queued: {actionName}. {ex}");
            PopupHelper.ShowMessage(MessageDefault.CommonMessage);
        }
    }

    private void ShowApplicationWindow()
    {
        startHiddenInTray = false;
        if (automaticLoginPending)
        {
            showMainWindowWhenReady = true;
            if (loginWindow?.IsVisible == true)
            {
                loginWindow.Activate();
            }
            else
            {
                ShowStartupSplash();
            }
            return;
        }
            if (mainWindow != null && (loginWindow?.IsLoginSuccess ?? false))
            {
                System.Windows.Application.Current.MainWindow = mainWindow;
                BringMainWindowToFront();
                loginWindow!.StartVersionUpNotice();
                return;
            }
        if (loginWindow != null)
        {
            System.Windows.Application.Current.MainWindow = loginWindow;
            if (!loginWindow.IsVisible)
            {
                loginWindow.Show();
            }

            if (loginWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                loginWindow.WindowState = System.Windows.WindowState.Normal;
            }

            loginWindow.Activate();
        }
    }

    private static void ApplyTaiwanUiCulture()
    {
        CultureInfo taiwanCulture = CultureInfo.GetCultureInfo("zh-TW");
        CultureInfo.DefaultThreadCurrentCulture = taiwanCulture;
        CultureInfo.DefaultThreadCurrentUICulture = taiwanCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = taiwanCulture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = taiwanCulture;
        ZalreLia.Properties.Resources.Culture = taiwanCulture;
        System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(System.Windows.FrameworkElement),
            new System.Windows.FrameworkPropertyMetadata(
                System.Windows.Markup.XmlLanguage.GetLanguage(taiwanCulture.IetfLanguageTag)));
    }

    private void BackupWindowSize<T>(T window, WindowSizeInfo info)
    {
        try
        {
            if (typeof(T) == typeof(Login))
            {
                if (window is not Login login)
                {
                    return;
                }


                info.Height = login.ActualHeight;
                info.Width = login.ActualWidth;
                info.Top = login.RealTop;
                info.Left = login.RealLeft;
            }
            else if (typeof(T) == typeof(MainWindow))
            {
                if (window is not MainWindow frmMainWindow)
                {
                    return;
                }


                info.Height = frmMainWindow.ActualHeight;
                info.Width = frmMainWindow.ActualWidth;
                info.Top = frmMainWindow.RealTop;
                info.Left = frmMainWindow.RealLeft;
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    private void SetWindowSize<T>(ref T window, WindowSizeInfo info)
    {
        try
        {
            if (info.Left == 0.0 && info.Top == 0.0 && info.Height == 0.0 && info.Width == 0.0)
            {
                return;
            }

            if (typeof(T) == typeof(Login))
            {
                if (window is not Login login)
                {
                    return;
                }


                login.Height = info.Height;
                login.Width = info.Width;
                login.Top = info.Top;
                login.Left = info.Left;
            }
            else if (typeof(T) == typeof(MainWindow))
            {
                if (window is not MainWindow frmMainWindow)
                {
                    return;
                }


                frmMainWindow.Height = info.Height;
                frmMainWindow.Width = info.Width;
                frmMainWindow.Top = info.Top;
                frmMainWindow.Left = info.Left;
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "10.0.15.0")]
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
        }
        else
        {
            _contentLoaded = true;
            Uri resourceLocater = new Uri("/FenveRix;component/app.xaml", UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
    }

    [STAThread]
    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "10.0.15.0")]
    public static void Main()
    {
        App app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
