/*
 * Edits the keyword media settings: the display side and the entries, each shown as a KeywordRow
 * with a thumbnail. Reload rebuilds everything from AppContext.Settings.KeywordMedia whenever the
 * view becomes visible or after an add or delete. It cancels the previous thumbnail pass and
 * closes any open dialog. The user and settings captured by Reload form a session, so actions that
 * outlast a dialog or an await do nothing if the view was hidden or either reference changed.
 * Every change is saved through AppContext.SaveSettings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia;

public partial class KeywordSettingsView
{
    private readonly ObservableCollection<KeywordRow> rows = new();
    /// <summary>
    /// Cancels the current thumbnail pass. Reload disposes it and creates a new one.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// True while Reload sets the combo box, so PositionChanged does not save that programmatic
    /// change.
    /// </summary>
    private bool loadingSettings;
    private KeywordMediaDialog? activeDialog;
    private KeywordMediaSettings? settings;
    /// <summary>
    /// The user captured at Reload, compared by reference with AppContext.User to detect a switch.
    /// </summary>
    private object? user;

    public KeywordSettingsView()
    {
        InitializeComponent();
        EntryList.ItemsSource = rows;
        Unloaded += (_, _) => StopLoading();
    }

    private void VisibilityChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible) Reload();
        else StopLoading();
    }

    private void StopLoading()
    {
        // Closing the dialog makes a pending ShowDialog in AddEntry return, and its session check
        // then discards the result.
        loading?.Cancel();
        activeDialog?.Close();
    }

    internal void Reload()
    {
        StopLoading();
        loading?.Dispose();
        loading = new();
        user = AppContext.User;
        // Creates and stores empty settings when none exist, so the rest of Reload always has an
        // object.
        settings = AppContext.Settings.KeywordMedia ??= new();
        loadingSettings = true;
        // Both null and true select index 1 ("左"). Only an explicit false selects index 0 ("右").
        try { Position.SelectedIndex = settings.DisplayOnLeft != false ? 1 : 0; }
        finally { loadingSettings = false; }
        rows.Clear();
        // A null Entries list counts as empty, and null entries get no row.
        foreach (KeywordMediaEntry entry in settings.Entries ?? [])
            if (entry != null) rows.Add(new(entry));
        UpdateSelection();
        _ = LoadThumbnailsAsync(loading.Token);
    }

    /// <summary>
    /// Loads one thumbnail at a time from a copy of rows, since Reload may clear the list
    /// meanwhile. Cancellation ends the pass silently, and other failures are counted. For example,
    /// with three rows and one unreadable file, one snackbar reports 1件 once the loop ends.
    /// </summary>
    private async System.Threading.Tasks.Task LoadThumbnailsAsync(CancellationToken token)
    {
        var failed = 0;
        foreach (var row in rows.ToArray())
        {
            if (token.IsCancellationRequested) return;
            try
            {
                var image = await KeywordMediaLoader.LoadAsync(row.Entry.MediaPath, token);
                if (token.IsCancellationRequested) return;
                row.Thumbnail = image;
            }
            catch (OperationCanceledException) { return; }
            catch { if (!token.IsCancellationRequested) failed++; }
        }
        // The message appears only if this pass was not cancelled and the session is still
        // current.
        if (failed > 0 && !token.IsCancellationRequested && IsCurrent)
            AppSnackbarService.Show($"読み込めない画像・動画が{failed}件あります。ファイルを選び直してください。",
                System.Windows.Window.GetWindow(this), ControlAppearance.Light);
    }

    /// <summary>
    /// Holds while the view is visible and both the user and the settings object are the ones
    /// captured at Reload.
    /// </summary>
    private bool IsCurrent => IsVisible && user == AppContext.User && settings == AppContext.Settings.KeywordMedia;

    private void PositionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loadingSettings || !IsCurrent) return;
        // Index 1 is the "左" item, so selecting it stores true.
        settings!.DisplayOnLeft = Position.SelectedIndex == 1;
        AppContext.SaveSettings();
    }

    private void AddEntry(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!IsCurrent) return;
        var currentUser = user;
        var currentSettings = settings!;
        var dialog = new KeywordMediaDialog { Owner = System.Windows.Window.GetWindow(this) };
        activeDialog = dialog;
        try
        {
            // ShowDialog blocks while the view may be hidden or reloaded. The session is checked
            // again, and the result is dropped if anything changed.
            if (dialog.ShowDialog() != true || !IsCurrent || currentUser != user || currentSettings != settings)
                return;
            (settings!.Entries ??= []).Add(dialog.Result);
            // Also records the chosen media path in the panel background settings, creating
            // Background if it is missing.
            AppContext.Settings.StreammingPanelProperties.Background ??= new();
            AppContext.Settings.StreammingPanelProperties.Background.RememberMedia(dialog.Result.MediaPath);
            AppContext.SaveSettings();
        }
        finally { activeDialog = null; }
        // Reached only after a save, because the early return skips it. Reload then shows the new
        // row and loads thumbnails.
        Reload();
    }

    private void SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        // Guards against the named element not being assigned yet.
        if (DeleteButton == null) return;
        DeleteButton.IsEnabled = rows.Any(r => r.Selected);
        EmptyMessage.Visibility = rows.Count == 0
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private async void DeleteSelected(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!IsCurrent) return;
        // Entries are captured before the confirm await, so later changes to the check boxes do
        // not affect what is removed.
        var selected = rows.Where(r => r.Selected).Select(r => r.Entry).ToArray();
        if (selected.Length == 0) return;
        var sessionUser = user;
        var sessionSettings = settings;
        if (!await AppDialogService.ConfirmAsync(System.Windows.Window.GetWindow(this),
            $"選択した{selected.Length}件のキーワードを削除しますか？\n画像・動画ファイル自体は削除されません。",
            "削除", "キャンセル", "キーワードを削除", false))
            return;
        // The session is checked again after the dialog, because the view may have reloaded or the
        // user may have changed while it was open.
        if (!IsCurrent || sessionUser != user || sessionSettings != settings) return;
        RemoveEntries(settings!, selected);
        AppContext.SaveSettings();
        Reload();
    }

    internal static void RemoveEntries(KeywordMediaSettings settings, KeywordMediaEntry[] selected)
    {
        // Removes every entry that Equals one of the selected entries. A null Entries list leaves
        // nothing to remove.
        settings.Entries?.RemoveAll(entry => selected.Contains(entry));
    }

    /// <summary>
    /// Only Thumbnail raises change notification, because it is filled in after the row is already
    /// shown. Selected is written back by the TwoWay check box binding.
    /// </summary>
    internal sealed class KeywordRow(KeywordMediaEntry entry) : INotifyPropertyChanged
    {
        private ImageSource? thumbnail;
        public KeywordMediaEntry Entry { get; } = entry;
        public bool Selected { get; set; }
        public string FileName => Path.GetFileName(Entry.MediaPath);
        /// <summary>
        /// The label comes from BoardBackgroundView.IsVideo applied to the media path.
        /// </summary>
        public string MediaKind => BoardBackgroundView.IsVideo(Entry.MediaPath) ? "動画" : "画像";
        public string ThumbnailHint => $"{MediaKind}：{Entry.MediaPath}";
        public ImageSource? Thumbnail
        {
            get => thumbnail;
            set
            {
                thumbnail = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
