/*
 * Shows the app's modal prompts, errors and managed notices on the WPF dispatcher thread, one at a
 * time. The async paths move to the dispatcher, wait on the shared DialogGate, and lower the main
 * board panel's topmost flag while a dialog is open, restoring it afterwards. ShowAsync shows a
 * WPF UI MessageBox. ShowManagedDialogAsync shows a ManagedMessageDialog handle in the owner's
 * ContentDialogHost, or through ShowAsync as a window when the owner has none. Error paths log a
 * diagnostic entry and wrap the text in a control for saving the diagnostic log.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ZalreLia.Infrastructure.Logging;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using TextBlock = System.Windows.Controls.TextBlock;

namespace ZalreLia.UI.Shared;

public static class AppDialogService
{
    /// <summary>Shows an informational dialog owned by the supplied window.</summary>
    public static async Task ShowMessageAsync(string message, Window? owner = null, string? buttonText = null, string? title = null, bool topmost = false) =>
        await ShowAsync(owner, CreateMessageContent(message), title, null, null, buttonText ?? Properties.Resources.OK, topmost);

    /// <summary>Shows an error dialog so failures never disappear into the log only.</summary>
    public static async Task ShowErrorAsync(string message, Window? owner = null, string? title = null, bool topmost = false, Exception? exception = null)
    {
        // The diagnostic entry is written before anything is shown, so it is recorded even when
        // ShowAsync finds no dispatcher and returns without a dialog; exception may be null.
        DiagnosticLogStore.Write(DiagnosticSanitizer.Create(
            DiagnosticKind.ErrorDialog, typeof(AppDialogService).GetMethod(nameof(ShowErrorAsync))!, exception, DiagnosticArea.UI));
        // isError makes ShowAsync replace the content with a save-log wrapper around this message
        // string and size the window to its content height.
        await ShowAsync(owner, message, title ?? Properties.Resources.Error, null, null, Properties.Resources.DoClose, topmost, isError: true);
    }

    /// <summary>
    /// Blocks the caller until the dialog closes. Unlike ShowAsync it takes no DialogGate, does no
    /// dispatcher check and has no owner, so it centers on screen and stays topmost.
    /// </summary>
    internal static void ShowFatalError(string message)
    {
        var dialog = new MessageBox
        {
            Title = Properties.Resources.Error,
            ShowTitle = true,
            CloseButtonText = Properties.Resources.DoClose,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true,
            SizeToContent = SizeToContent.Height,
            MinHeight = 0
        };
        // The wrapper gets a factory rather than the window, so it looks the dialog up only when
        // it needs it.
        dialog.Content = DiagnosticLogSaveContent.Create(CreateMessageContent(message), () => dialog);
        dialog.ShowDialogAsync(true).GetAwaiter().GetResult();
    }

    /// <summary>Shows a yes/no question dialog and returns true only for the primary action.</summary>
    public static async Task<bool> ConfirmAsync(Window? owner, string message, string primaryButtonText, string closeButtonText, string? title = null, bool topmost = false) =>
        await ConfirmAsync(owner, CreateMessageContent(message), primaryButtonText, closeButtonText, title, topmost);

    /// <summary>Shows a yes/no confirmation dialog with caller-provided WPF content.</summary>
    public static async Task<bool> ConfirmAsync(Window? owner, object content, string? primaryButtonText, string? closeButtonText, string? title = null, bool topmost = false) =>
        await ShowAsync(owner, content, title, primaryButtonText, null, closeButtonText, topmost) == MessageBoxResult.Primary;

    /// <summary>
    /// Returns the raw button result, so callers can tell Primary, Secondary and Close apart, and
    /// None when no dispatcher exists; the dialog never has a title.
    /// </summary>
    internal static Task<MessageBoxResult> ChooseAsync(Window? owner, string message, string? primaryButtonText, string? secondaryButtonText, string? closeButtonText) =>
        ShowAsync(owner, CreateMessageContent(message), null, primaryButtonText, secondaryButtonText, closeButtonText, false);

    /// <summary>
    /// Only builds the handle; nothing appears until Show or ShowAsync is called.
    /// </summary>
    public static ManagedMessageDialog CreateManagedMessageDialog(Window? owner, string? title = null, string? closeButtonText = null, bool topmost = false) =>
        new(owner, title, closeButtonText ?? Properties.Resources.DoClose, topmost, false);

    /// <summary>
    /// isError wraps MessageBlock in a save-log control and logs a diagnostic entry on every show.
    /// </summary>
    public static ManagedMessageDialog CreateManagedErrorDialog(Window? owner, string? title = null, string? closeButtonText = null, bool topmost = false) =>
        new(owner, title, closeButtonText ?? Properties.Resources.DoClose, topmost, true);

    /// <summary>
    /// Returns None without showing anything when there is no application or dispatcher. gateHeld
    /// must be true only when the caller already owns DialogGate: the semaphore holds a single
    /// permit, so waiting again would never complete. activated receives the MessageBox before it
    /// opens. autoSizeHeight asks for content-height sizing without the error wrapper.
    /// </summary>
    private static async Task<MessageBoxResult> ShowAsync(Window? owner, object content, string? title, string? primaryButtonText, string? secondaryButtonText, string? closeButtonText, bool topmost, bool isError = false, bool gateHeld = false, Action<MessageBox>? activated = null, bool autoSizeHeight = false)
    {
        if (Application.Current?.Dispatcher is null) return MessageBoxResult.None;
        // Off the UI thread, the call re-enters on the dispatcher, and Unwrap makes the caller
        // await the dialog's result rather than only its scheduling.
        if (!Application.Current.Dispatcher.CheckAccess())
            return await Application.Current.Dispatcher.InvokeAsync(() => ShowAsync(
                owner, content, title, primaryButtonText, secondaryButtonText, closeButtonText, topmost, isError, gateHeld, activated, autoSizeHeight)).Task.Unwrap();
        // A second dialog waits here until the first one closes and the finally releases the gate.
        if (!gateHeld) await DialogGate.WaitAsync();
        PanelStream? panel = null;
        try
        {
            // Assigned inside the try, so the finally sees null if the lookup throws; only a
            // PanelStream is touched.
            panel = MainWindow.Instance?.GetPrimaryBoardDialogOwner() as PanelStream;
            var dialogOwner = ResolveOwner(owner);
            // A visible topmost panel would stay above a non-topmost dialog, so it is lowered
            // here; the finally puts back CurrentTopMostState.
            if (panel is not null && panel.IsVisible) panel.Topmost = false;

            var dialog = new MessageBox
            {
                Title = title ?? string.Empty,
                ShowTitle = !string.IsNullOrWhiteSpace(title),
                Content = content,
                PrimaryButtonText = primaryButtonText ?? string.Empty,
                SecondaryButtonText = secondaryButtonText ?? string.Empty,
                CloseButtonText = closeButtonText ?? string.Empty,
                PrimaryButtonAppearance = ControlAppearance.Primary,
                SecondaryButtonAppearance = ControlAppearance.Secondary,
                CloseButtonAppearance = ControlAppearance.Secondary
            };
            ConfigureMessageBoxWindow(dialog, dialogOwner, topmost);
            // The content is rebuilt from content as string. ShowErrorAsync always passes the
            // message string; any other content would give an empty text block.
            if (isError) dialog.Content = DiagnosticLogSaveContent.Create(CreateMessageContent(content as string), () => dialog);
            // Error and auto-height dialogs grow to their content height, and MinHeight 0 lets
            // them shrink. Other dialogs are fixed at the size of their first render by
            // LockWindowSize.
            if (isError || autoSizeHeight) { dialog.MinHeight = 0; dialog.SizeToContent = SizeToContent.Height; }
            else
                dialog.ContentRendered += (_, _) => LockWindowSize(dialog);
            // Lets a managed handle record this window before it opens, so its Close can close it.
            activated?.Invoke(dialog);
            // The content is detached after closing, so the same element, such as a managed
            // handle's Content, can be placed in a later dialog.
            try { return await dialog.ShowDialogAsync(true); }
            finally { dialog.Content = null; }
        }
        finally
        {
            if (panel is not null && panel.IsVisible) panel.Topmost = panel.CurrentTopMostState;
            // Releases only what this call acquired; a caller that passed gateHeld releases the
            // gate itself.
            if (!gateHeld) DialogGate.Release();
        }
    }

    internal static void ConfigureMessageBoxWindow(MessageBox dialog, Window? owner, bool topmost = false)
    {
        // Keep dialogs off the taskbar and prevent user resizing.
        dialog.ShowInTaskbar = false;
        dialog.ResizeMode = ResizeMode.NoResize;
        // A topmost owner makes the dialog topmost as well, so the dialog cannot open behind it;
        // with no owner the dialog centers on screen.
        dialog.Topmost = topmost || owner?.Topmost == true;
        dialog.WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        if (owner is not null) dialog.Owner = owner;
    }

    // Measures this dialog and prevents its content from resizing it.
    private static void LockWindowSize(Window window)
    {
        // Forces a layout pass, so ActualWidth and ActualHeight reflect the rendered content
        // before they are read.
        window.UpdateLayout();
        double width = window.ActualWidth, height = window.ActualHeight;
        // Zero means no measured size yet, so the window is left as it is rather than pinned to
        // zero.
        if (width <= 0 || height <= 0) return;
        window.ResizeMode = ResizeMode.NoResize;
        window.Width = width;
        window.Height = height;
        // Equal min and max bounds stop later content changes from resizing the window; a dialog
        // rendered at 420 x 180 stays 420 x 180.
        window.MinWidth = width;
        window.MaxWidth = width;
        window.MinHeight = height;
        window.MaxHeight = height;
    }

    /// <summary>
    /// Fallback order: the given owner if it is visible, then the active visible window, then the
    /// first visible window in Application.Current.Windows, else null, which makes the dialog
    /// center on screen.
    /// </summary>
    private static Window? ResolveOwner(Window? owner)
    {
        if (owner?.IsVisible == true) return owner;
        var activeWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive && window.IsVisible);
        if (activeWindow is not null) return activeWindow;
        return Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsVisible);
    }

    /// <summary>
    /// Searches for RootContentDialogHost in the given owner first, then in the resolved owner.
    /// Null sends the managed dialog down the window path.
    /// </summary>
    private static ContentDialogHost? ResolveDialogHost(Window? owner) =>
        owner?.FindName("RootContentDialogHost") as ContentDialogHost ??
        ResolveOwner(owner)?.FindName("RootContentDialogHost") as ContentDialogHost;

    /// <summary>
    /// TryBeginShow rejects a handle that is already showing. Once the gate is entered, RaiseClosed
    /// in the finally always resets the handle and raises Closed.
    /// </summary>
    private static async Task ShowManagedDialogAsync(ManagedMessageDialog? dialogHandle)
    {
        if (dialogHandle is null || Application.Current?.Dispatcher is null) return;
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            await Application.Current.Dispatcher.InvokeAsync(() => ShowManagedDialogAsync(dialogHandle)).Task.Unwrap();
            return;
        }
        // Returns before the try, so a rejected repeat show raises no Closed event.
        if (!dialogHandle.TryBeginShow()) return;
        // Waits behind any other dialog. A Close called during this wait sets CloseRequested,
        // which is checked below.
        await DialogGate.WaitAsync();
        PanelStream? panel = null;
        try
        {
            panel = MainWindow.Instance?.GetPrimaryBoardDialogOwner() as PanelStream;
            // The handle was closed before it appeared; the finally still raises Closed and
            // releases the gate.
            if (dialogHandle.CloseRequested) return;
            // Logs one entry per show of an error handle; the entry carries no exception.
            if (dialogHandle.IsError) DiagnosticLogStore.Write(DiagnosticSanitizer.Create(
                DiagnosticKind.ErrorDialog, typeof(ManagedMessageDialog).GetMethod(nameof(ManagedMessageDialog.Show))!, null, DiagnosticArea.UI));
            var dialogOwner = ResolveOwner(dialogHandle.Owner);
            var dialogHost = ResolveDialogHost(dialogOwner);
            if (dialogHost is null)
            {
                // Window fallback for an owner without a dialog host. gateHeld: true avoids
                // waiting on the gate this method already holds. isError: false because Content is
                // already wrapped. SetActiveWindow lets Close reach the window.
                await ShowAsync(dialogOwner, dialogHandle.Content, dialogHandle.Title, null, null,
                    dialogHandle.CloseButtonText, dialogHandle.Topmost, isError: false, gateHeld: true, activated: dialogHandle.SetActiveWindow,
                    autoSizeHeight: dialogHandle.IsError);
                return;
            }
            if (panel is not null && panel.IsVisible) panel.Topmost = false;

            // Uses the application's default ContentDialog style, which must be registered,
            // because FindResource throws when it is missing.
            var dialog = new ContentDialog
            {
                DialogHostEx = dialogHost,
                Title = dialogHandle.Title,
                Content = dialogHandle.Content,
                CloseButtonText = dialogHandle.CloseButtonText,
                DefaultButton = ContentDialogButton.Close,
                Style = (Style)Application.Current.FindResource(typeof(ContentDialog))
            };
            // Registered before showing, so a Close during display can Hide the dialog with
            // ContentDialogResult.None.
            dialogHandle.SetActiveDialog(dialog);
            await dialog.ShowAsync();
        }
        finally
        {
            // Runs on every path after the gate is taken, including the early CloseRequested
            // return, so listeners always see Closed.
            dialogHandle.RaiseClosed();
            if (panel is not null && panel.IsVisible) panel.Topmost = panel.CurrentTopMostState;
            DialogGate.Release();
        }
    }

    private static TextBlock CreateMessageContent(string? message) => new()
    {
        Text = message ?? string.Empty,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 480,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// A single permit shared by both show paths, so at most one of these dialogs is open at a
    /// time; it is not re-entrant.
    /// </summary>
    private static readonly SemaphoreSlim DialogGate = new(1, 1);

    /// <summary>
    /// A handle for a dialog whose text can change while it is open and that code can close. It can
    /// be shown again after Closed, and every show reuses the same Content element.
    /// </summary>
    public sealed class ManagedMessageDialog
    {
        private readonly Window? owner;
        private readonly string title;
        private readonly string closeButtonText;
        private readonly bool topmost;
        private ContentDialog? activeDialog;
        private Window? activeWindow;
        private bool closeRequested;

        internal ManagedMessageDialog(Window? owner, string title, string closeButtonText, bool topmost, bool isError)
        {
            this.owner = owner;
            this.title = title;
            this.closeButtonText = closeButtonText;
            this.topmost = topmost;
            IsError = isError;
            // Starts empty; the text is filled and updated through MessageBlock.
            MessageBlock = CreateMessageContent(string.Empty);
            // Error handles wrap the message once, here. The owner is resolved only when the
            // wrapper asks for it, because the given owner may be hidden by then.
            Content = isError ? DiagnosticLogSaveContent.Create(MessageBlock, () => AppDialogService.ResolveOwner(owner)) : MessageBlock;
        }

        public TextBlock MessageBlock { get; }
        internal FrameworkElement Content { get; }
        internal bool IsError { get; }
        /// <summary>
        /// True from TryBeginShow until RaiseClosed, which blocks a second concurrent show.
        /// </summary>
        public bool IsVisible { get; private set; }

        public event EventHandler? Closed;

        public void Show() => _ = ShowAsync();

        public async Task ShowAsync() => await AppDialogService.ShowManagedDialogAsync(this);

        /// <summary>
        /// Can be called from any thread. Off the dispatcher it is queued with BeginInvoke and
        /// returns before the dialog has closed.
        /// </summary>
        public void Close()
        {
            if (Application.Current?.Dispatcher is null) return;
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(Close);
                return;
            }
            // Closes whichever form is active, the hosted dialog or the fallback window. If
            // neither exists yet, only the flag is set, so a pending show stops after it takes the
            // gate.
            activeDialog?.Hide(ContentDialogResult.None);
            closeRequested = true;
            activeWindow?.Close();
        }

        internal Window? Owner => owner;
        internal string Title => title;
        internal string CloseButtonText => closeButtonText;
        internal bool Topmost => topmost;
        internal void SetActiveDialog(ContentDialog dialog) { activeDialog = dialog; IsVisible = dialog is not null; }
        internal void SetActiveWindow(MessageBox dialog) => activeWindow = dialog;
        /// <summary>
        /// Resets closeRequested, so a Close issued before Show does not cancel the next show.
        /// </summary>
        internal bool TryBeginShow() { if (IsVisible) return false; IsVisible = true; closeRequested = false; return true; }
        internal bool CloseRequested => closeRequested;
        internal void RaiseClosed()
        {
            IsVisible = false;
            if (activeDialog is not null) activeDialog.Content = null;
            activeDialog = null;
            activeWindow = null;
            // Raised after the state is reset, so a handler can call Show again; that show then
            // waits for the gate to be released.
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
