/*
 * Holds the code-behind for the dictionary editor screen. It loads the user, import and download
 * dictionaries off the UI thread and shows the selected tab's dictionary after sorting it and
 * filtering it by search text or reading group. It keeps marked rows by a word-plus-reading key,
 * applies bulk enable, colour and delete changes, rebuilds the merged total dictionary and saves
 * the files. Two counters guard every async path: dictionaryLifetime changes on each Unload and
 * dictionaryViewVersion changes whenever the list is replaced, and work that captured older values
 * discards its result. The public constructor only flags the load, and the Loaded event then runs
 * the load followed by the first view refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Infrastructure.Validation;
using ZalreLia.Models;
using static ZalreLia.Models.WordDetailModel;
using ZalreLia.Properties;
using ZalreLia.Services.Authentication;
using ZalreLia.Speech.Text;
using ZalreLia.UI.Shared;

namespace ZalreLia;

public partial class UserControlDictionaryEdit : UserControl
{
    /// <summary>
    /// Created fresh on every click of the bulk state button and kept only so CloseBulkMenus can
    /// close it.
    /// </summary>
    private ContextMenu bulkStateMenu;
    /// <summary>
    /// Snapshot taken when the colour popup opens; swatch, clear and picker handlers apply to it.
    /// Closing the popup sets it to null, and a null selection never passes IsBulkSelectionCurrent,
    /// so a colour picked after close changes nothing.
    /// </summary>
    private BulkSelection bulkColorSelection;
    /// <summary>
    /// True while BulkColorButton_Click resets the custom picker, so the picker's change handler
    /// does not treat the reset as a colour choice.
    /// </summary>
    private bool initializingBulkColor;
    /// <summary>
    /// Records what a bulk action was opened against: the tab dictionary object, the signed-in
    /// user, both counters and the keys of the marked rows. ApplyBulkChange compares all of them
    /// again before it changes anything.
    /// </summary>
    private sealed class BulkSelection
    {
        internal Dictionary Source;
        internal object User;
        internal int Version;
        internal int Lifetime;
        internal HashSet<string> Keys;
    }
    /// <summary>
    /// Incremented on every Unload. Async loads, syncs and refreshes capture it first and drop
    /// their results once it differs.
    /// </summary>
    private int dictionaryLifetime;
    /// <summary>
    /// Incremented when a refresh starts, when a list is shown directly, after a bulk change and on
    /// Unload. Only the refresh holding the latest value may publish rows or clear the loading
    /// state.
    /// </summary>
    private int dictionaryViewVersion;
    /// <summary>
    /// Set by the public constructor and cleared only after a successful local load. If a load is
    /// abandoned, the next Loaded event tries again.
    /// </summary>
    private bool needsLocalDictionaryLoad;
    /// <summary>
    /// Set on Unload when a refresh was still running, so the next Loaded event reruns it instead
    /// of leaving a stale list.
    /// </summary>
    private bool needsDictionaryViewRefresh;
    /// <summary>
    /// While true, SetDictionaryLoading keeps the screen busy, and both view refresh and cloud sync
    /// refuse to start.
    /// </summary>
    private bool loadingLocalDictionaries;
    private bool synchronizingCloudDictionaries;
    /// <summary>
    /// Raised while a tab change clears the search box, so SearchBoxUser_TextChanged does not start
    /// a second refresh.
    /// </summary>
    private bool updatingDictionaryFilters;
    private MainWindow mainWindow;
    private CWarningMsg cWarningMsg;
    /// <summary>
    /// The dictionary last handed to SetDictionaryListSource. It can be a filtered copy rather than
    /// one of the three tab dictionaries.
    /// </summary>
    private ZalreLia.Models.Dictionary currentDisplayedDictionary;
    /// <summary>
    /// True while UpdateBulkSelectionUi sets the select-all box, so the Checked and Unchecked
    /// handlers can tell a programmatic change from a user click.
    /// </summary>
    private bool isUpdatingSelectionUi;

    /// <summary>
    /// Start as empty enabled dictionaries rather than null, so tab lookups and merges work before
    /// the first load finishes.
    /// </summary>
    public ZalreLia.Models.Dictionary userDictionary = EmptyDictionary(), importDictionary = EmptyDictionary(), downloadDictionary = EmptyDictionary();

    /// <summary>
    /// Publishes the bulk-state label as a resource, configures the custom picker and builds twelve
    /// swatches in the six-column palette, giving two rows. It also closes every bulk menu when the
    /// control unloads or is hidden.
    /// </summary>
    private void InitializeBulkActions()
    {
        Resources["DictionaryBulkState"] = DictionaryText("DictionaryBulkState");
        BulkCustomColorPicker.ConfigureMenuLauncher(DictionaryText("DictionaryCustomColor"));
        foreach (var color in new[] {
            Colors.Black, Colors.Gray, Colors.Red, Colors.Orange, Colors.Yellow,
            Colors.LimeGreen, Color.FromRgb(45, 149, 124), Colors.Cyan, Colors.DodgerBlue, Colors.MediumPurple, Colors.HotPink, Colors.White })
        {
            // Each swatch's Tag holds its Color, which BulkColorSwatch_Click reads back and
            // formats with Color.ToString.
            var swatch = new Button
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(1),
                Padding = new Thickness(2),
                Style = (Style)FindResource("DictionaryBulkButton"),
                Tag = color,
                ToolTip = color.ToString(),
                Content = new Border
                {
                    Background = new SolidColorBrush(color),
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Width = 22,
                    Height = 22
                }
            };
            // The button content is only a coloured Border, so the automation name gives assistive
            // tools the colour text.
            AutomationProperties.SetName(swatch, color.ToString());
            swatch.Click += BulkColorSwatch_Click;
            BulkColorPalette.Children.Add(swatch);
        }
        // Otherwise the context menu and popup could stay open, and keep a captured selection,
        // after the control leaves the screen.
        Unloaded += (_, _) => CloseBulkMenus();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                CloseBulkMenus();
            }
        };
    }

    /// <summary>
    /// Returns null while loading, while hidden or when nothing is marked, and callers then do
    /// nothing. Keys come from the rows currently in the list, so marks kept for rows hidden by a
    /// filter are not part of the action.
    /// </summary>
    private BulkSelection CaptureBulkSelection()
    {
        if (DictionaryLoadingRegion.IsLoading || !IsVisible)
        {
            return null;
        }

        // The as cast with an empty fallback covers the case where no list has been assigned yet.
        var keys = new HashSet<string>(((UserDictionaryItemlListBox.ItemsSource as IEnumerable<UserDictionaryListBoxInfo>)
            ?? Enumerable.Empty<UserDictionaryListBoxInfo>())
            .Where(item => item.isMarked)
            .Select(item => GetDictionaryItemKey(item.word, item.reading)));
        // For example, with rows A, B and C listed and A and C marked, Keys holds the two keys for
        // A and C.
        return keys.Count == 0 ? null : new BulkSelection
        {
            Source = GetCurrentTabDictionary(),
            User = AppContext.User,
            Version = dictionaryViewVersion,
            Lifetime = dictionaryLifetime,
            Keys = keys
        };
    }

    /// <summary>
    /// Any refresh, tab switch, user change, unload, loading state or change of marks after capture
    /// makes the selection stale. SetEquals requires the currently marked visible keys to match the
    /// captured ones exactly.
    /// </summary>
    private bool IsBulkSelectionCurrent(BulkSelection selection)
    {
        return selection != null
            && IsVisible
            && !DictionaryLoadingRegion.IsLoading
            && selection.Version == dictionaryViewVersion
            && selection.Lifetime == dictionaryLifetime
            && ReferenceEquals(selection.User, AppContext.User)
            && ReferenceEquals(selection.Source, GetCurrentTabDictionary())
            && selection.Keys.SetEquals(((IEnumerable<UserDictionaryListBoxInfo>)UserDictionaryItemlListBox.ItemsSource)
                .Where(item => item.isMarked)
                .Select(item => GetDictionaryItemKey(item.word, item.reading)));
    }

    /// <summary>
    /// Closes both menus, asks the custom picker to cancel its pending selection and drops the
    /// captured colour selection. This is called before every new menu, so at most one bulk menu is
    /// open.
    /// </summary>
    private void CloseBulkMenus()
    {
        if (bulkStateMenu != null)
        {
            bulkStateMenu.IsOpen = false;
        }
        BulkCustomColorPicker?.CancelSelection(false);
        if (BulkColorPopup != null)
        {
            BulkColorPopup.IsOpen = false;
        }
        bulkColorSelection = null;
    }

    /// <summary>
    /// Closes any open menu first, then builds a two-item menu whose handlers both apply the same
    /// captured selection.
    /// </summary>
    private void BulkStateButton_Click(object sender, RoutedEventArgs e)
    {
        CloseBulkMenus();
        var selection = CaptureBulkSelection();
        if (selection == null)
        {
            return;
        }
        bulkStateMenu = new ContextMenu
        {
            PlacementTarget = BulkStateButton,
            Placement = PlacementMode.Bottom
        };
        foreach (var enabled in new[] { true, false })
        {
            var item = new MenuItem { Header = DictionaryText(enabled ? "DictionaryBulkEnable" : "DictionaryBulkDisable") };
            // The foreach variable is fresh on each pass, so the first item's closure sets enable
            // to true and the second sets it to false.
            item.Click += (_, _) => ApplyBulkChange(selection, entry => entry.enable = enabled);
            bulkStateMenu.Items.Add(item);
        }
        bulkStateMenu.IsOpen = true;
    }

    /// <summary>
    /// Recolouring is not offered on the download tab. The picker is cleared inside the
    /// initializingBulkColor guard, and focus moves to the first swatch so the palette can be used
    /// from the keyboard.
    /// </summary>
    private void BulkColorButton_Click(object sender, RoutedEventArgs e)
    {
        CloseBulkMenus();
        if (TabDownloadDict.IsSelected)
        {
            return;
        }
        bulkColorSelection = CaptureBulkSelection();
        if (bulkColorSelection == null)
        {
            return;
        }
        initializingBulkColor = true;
        try
        {
            BulkCustomColorPicker.SelectedColor = null;
        }
        finally
        {
            initializingBulkColor = false;
        }
        BulkColorPopup.IsOpen = true;
        ((Button)BulkColorPalette.Children[0]).Focus();
    }

    /// <summary>
    /// The popup has StaysOpen set to false, so clicking outside it also ends here. Clearing the
    /// selection stops a late picker event from applying a colour.
    /// </summary>
    private void BulkColorPopup_Closed(object sender, EventArgs e)
    {
        BulkCustomColorPicker.CancelSelection(false);
        bulkColorSelection = null;
    }

    /// <summary>
    /// Escape closes the palette, sends focus back to the colour button and marks the key as
    /// handled so it goes no further.
    /// </summary>
    private void BulkColorPopup_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        CloseBulkMenus();
        BulkColorButton.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Swatches apply their colour's string form. Clear applies the string form of White, not null,
    /// so cleared rows store an explicit white.
    /// </summary>
    private void BulkColorSwatch_Click(object sender, RoutedEventArgs e) => ApplyBulkColor(((Color)((FrameworkElement)sender).Tag).ToString());
    private void BulkClearColorButton_Click(object sender, RoutedEventArgs e) => ApplyBulkColor(Colors.White.ToString());
    /// <summary>
    /// Applies a picker colour only when it has a value and does not come from the reset done while
    /// the popup opens.
    /// </summary>
    private void BulkCustomColorPicker_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
    {
        if (!initializingBulkColor && e.NewValue.HasValue)
        {
            ApplyBulkColor(e.NewValue.Value.ToString());
        }
    }

    /// <summary>
    /// Checks the download tab again because the tab could have changed while the popup was open.
    /// It passes bulkColorSelection, which is null once the popup has closed.
    /// </summary>
    private void ApplyBulkColor(string color)
    {
        if (TabDownloadDict.IsSelected)
        {
            CloseBulkMenus();
            return;
        }
        ApplyBulkChange(bulkColorSelection, item => item.color = color);
    }

    /// <summary>
    /// Validates the captured selection, then changes copies of the tab's items rather than the
    /// live objects. It rebuilds and saves the total dictionary, and on any failure puts back both
    /// the old item array and the old total. On success it shows the changed rows limited to those
    /// visible before, so the current search or group view stays without running the filter again.
    /// </summary>
    private void ApplyBulkChange(BulkSelection selection, Action<DictionaryGroupItem> update)
    {
        if (!IsBulkSelectionCurrent(selection))
        {
            CloseBulkMenus();
            return;
        }
        // CloseBulkMenus nulls bulkColorSelection, but this method already holds the selection in
        // its parameter, so the change still uses the captured keys.
        CloseBulkMenus();
        var source = selection.Source;
        var original = source.dictionaryGroup.dictionary;
        var oldTotal = AppConfig.totalDictionary;
        // Because every item is cloned, the original array and its objects stay untouched, and
        // assigning original back fully undoes the edit.
        var updatedItems = original.Select(CloneDictionaryItem).ToArray();
        foreach (var item in updatedItems)
        {
            // Matching is by word and reading, so duplicate entries with the same pair are all
            // changed together.
            if (selection.Keys.Contains(GetDictionaryItemKey(item.word, item.reading)))
            {
                update(item);
            }
        }

        // The tab dictionary must hold the new array before RebuildTotalDictionary runs, because
        // the rebuild reads the three tab dictionaries.
        try
        {
            source.dictionaryGroup.dictionary = updatedItems;
            RebuildTotalDictionary();
            SaveBulkDictionaries(GetCurrentDictionaryPath(), source, AppConfig.TotalDictionaryPath, AppConfig.totalDictionary);
        }
        catch (Exception ex)
        {
            // Rollback of the in-memory state. SaveBulkDictionaries has already restored the
            // source file when only the total failed to publish.
            source.dictionaryGroup.dictionary = original;
            AppConfig.totalDictionary = oldTotal;
            ClsLog.Error(ex);
            PopupHelper.ShowMessage(DictionaryText("DictionaryBulkSaveFailed"));
            return;
        }

        // Rows listed before the change decide which updated rows are shown again, so filtered-out
        // rows stay hidden.
        var visibleKeys = new HashSet<string>(((IEnumerable<UserDictionaryListBoxInfo>)UserDictionaryItemlListBox.ItemsSource)
            .Select(item => GetDictionaryItemKey(item.word, item.reading)));
        var updatedDictionary = EmptyDictionary();
        updatedDictionary.dictionaryGroup.enable = source.dictionaryGroup.enable;
        updatedDictionary.dictionaryGroup.dictionary = updatedItems
            .Where(item => visibleKeys.Contains(GetDictionaryItemKey(item.word, item.reading)))
            .ToArray();
        // Advancing the version makes any refresh still running discard its result instead of
        // overwriting these rows.
        dictionaryViewVersion++;
        SetDictionaryListSource(updatedDictionary);
        JapaneseRubyReader.InvalidateConfiguration();
        MainWindow.Instance?.ReloadPrimaryBoardDictionary();
    }

    /// <summary>
    /// Writes both dictionaries to unique pending files beside their targets, then publishes the
    /// source and after it the total. File.Replace keeps a backup of the source, so a failed total
    /// publish can restore the old source, or delete the new one if no source existed. With source
    /// "u.xml", the pending file is "u.xml.bulk-" plus 32 hex digits, and the backup adds ".bak".
    /// </summary>
    private static void SaveBulkDictionaries(string sourcePath, Dictionary source, string totalPath, Dictionary total)
    {
        var suffix = ".bulk-" + Guid.NewGuid().ToString("N");
        var pendingSource = sourcePath + suffix;
        var pendingTotal = totalPath + suffix;
        var backupSource = pendingSource + ".bak";
        var sourceExists = File.Exists(sourcePath);
        var sourcePublished = false;
        var totalPublished = false;
        try
        {
            XmlManager.Save(pendingSource, source);
            XmlManager.Save(pendingTotal, total);
            if (sourceExists)
            {
                // File.Replace swaps the new file in and moves the old one to the backup path in a
                // single call.
                File.Replace(pendingSource, sourcePath, backupSource);
            }
            else
            {
                File.Move(pendingSource, sourcePath);
            }
            sourcePublished = true;
            if (File.Exists(totalPath))
            {
                // No backup is kept for the total, because nothing after this point can fail and
                // need it.
                File.Replace(pendingTotal, totalPath, null);
            }
            else
            {
                File.Move(pendingTotal, totalPath);
            }
            totalPublished = true;
        }
        catch
        {
            if (sourcePublished)
            {
                if (sourceExists)
                {
                    // Putting the backup back over the published source also removes the backup.
                    // If this step throws, sourcePublished stays true.
                    File.Move(backupSource, sourcePath, true);
                }
                else
                {
                    File.Delete(sourcePath);
                }
                sourcePublished = false;
            }
            throw;
        }
        finally
        {
            // Removes leftover pending files. The backup is skipped only when the source stayed
            // published while the total did not, which happens when restoring it failed, so the
            // old content still exists on disk. Deletion errors are ignored so the original
            // exception survives.
            foreach (var temporaryPath in new[] { pendingSource, pendingTotal, backupSource })
            {
                try
                {
                    if (temporaryPath == backupSource && sourcePublished && !totalPublished)
                    {
                        continue;
                    }
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns a new instance on every call, so callers can change its group and array without
    /// affecting anyone else.
    /// </summary>
    private static Dictionary EmptyDictionary()
    {
        return new Dictionary { dictionaryGroup = new DictionaryGroup { enable = true, dictionary = Array.Empty<DictionaryGroupItem>() } };
    }

    /// <summary>
    /// On Loaded, runs either the pending first load or a refresh deferred by an earlier Unload. On
    /// Unloaded, it records whether a refresh was in flight before clearing the loading state, then
    /// advances both counters so every pending async result is dropped, and resets the busy flags
    /// that those abandoned tasks would otherwise clear.
    /// </summary>
    private void InitializeLoadingLifecycle()
    {
        Loaded += async (_, _) =>
        {
            if (needsLocalDictionaryLoad)
            {
                await LoadLocalDictionariesAsync();
            }
            else if (needsDictionaryViewRefresh)
            {
                await RefreshDictionaryViewAsync();
            }
        };
        Unloaded += (_, _) =>
        {
            needsDictionaryViewRefresh = DictionaryLoadingRegion.IsLoading;
            dictionaryLifetime++;
            dictionaryViewVersion++;
            loadingLocalDictionaries = false;
            synchronizingCloudDictionaries = false;
            SetDictionaryLoading(false);
        };
    }

    /// <summary>
    /// The screen counts as busy while a load or refresh is requested or a local load runs. The
    /// update button depends only on local loading and cloud sync, so a sync can start during an
    /// ordinary view refresh. The reading-group list stays disabled while search text is present.
    /// </summary>
    private void SetDictionaryLoading(bool loading)
    {
        if (DictionaryLoadingRegion == null)
        {
            return;
        }
        var busy = loading || loadingLocalDictionaries;
        DictionaryLoadingRegion.IsLoading = busy;
        WordRegisterBtn.IsEnabled = !busy;
        BulkDeleteButton.IsEnabled = !busy;
        DictionaryBulkActions.IsEnabled = !busy;
        if (busy)
        {
            CloseBulkMenus();
        }
        DictUpdateBtn.IsEnabled = !loadingLocalDictionaries && !synchronizingCloudDictionaries;
        DictImportBtn.IsEnabled = !busy;
        DictDownloadBtn.IsEnabled = !busy;
        DictUploadBtn.IsEnabled = !busy;
        DictExportBtn.IsEnabled = !busy;
        // Hidden rather than Collapsed keeps the count's space in the toolbar, so the layout does
        // not shift.
        DictionaryCount.Visibility = busy ? Visibility.Hidden : Visibility.Visible;
        UserWordListBox.IsEnabled = !loadingLocalDictionaries && string.IsNullOrEmpty(SearchBoxUser.Text);
    }

    /// <summary>
    /// Claims a new version, copies the tab dictionary with null word and reading turned into empty
    /// strings, and sorts and filters the copy on a worker thread, so live objects are never
    /// touched off the UI thread. When readingGroup is null the group list is rebuilt. When it is
    /// given, the list is kept so the clicked group stays selected.
    /// </summary>
    private async Task RefreshDictionaryViewAsync(string readingGroup = null)
    {
        if (DictionaryLoadingRegion == null || loadingLocalDictionaries)
        {
            return;
        }
        int version = ++dictionaryViewVersion;
        var started = Stopwatch.GetTimestamp();
        int lifetime = dictionaryLifetime;
        var user = AppContext.User;
        var source = GetCurrentTabDictionary();
        if (source == null)
        {
            return;
        }
        EnsureDictionaryStructure(source);
        var snapshot = EmptyDictionary();
        snapshot.dictionaryGroup.enable = source.dictionaryGroup.enable;
        snapshot.dictionaryGroup.dictionary = source.dictionaryGroup.dictionary.Select(item => new DictionaryGroupItem
        {
            word = item.word ?? string.Empty,
            reading = item.reading ?? string.Empty,
            enable = item.enable,
            color = item.color,
            priority = item.priority,
            isEnglish = item.isEnglish,
            partOfSpeech = item.partOfSpeech
        }).ToArray();
        var search = SearchBoxUser.Text ?? string.Empty;

        // The result belongs to this call only if no newer refresh, unload, user change or tab
        // change has happened since it began.
        bool CurrentView()
        {
            return version == dictionaryViewVersion
                && lifetime == dictionaryLifetime
                && ReferenceEquals(user, AppContext.User)
                && ReferenceEquals(source, GetCurrentTabDictionary());
        }

        SetDictionaryLoading(true);
        try
        {
            // Lets the loading indicator render before the heavy work. A newer refresh started
            // while yielding, for example by fast typing, wins the check that follows.
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (!CurrentView())
            {
                return;
            }
            var result = await Task.Run(() =>
            {
                snapshot.dictionaryGroup.dictionary = SortDictionary(snapshot.dictionaryGroup.dictionary);
                var wordFilter = UpdateWordListFilter(snapshot);
                IEnumerable<DictionaryGroupItem> items = snapshot.dictionaryGroup.dictionary;
                if (!string.IsNullOrEmpty(search))
                {
                    // Culture-aware, case-insensitive substring match on word or reading. For
                    // example, search "abc" matches word "xABCy".
                    items = items.Where(item => item.word.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                        || item.reading.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0);
                }
                if (!string.IsNullOrEmpty(readingGroup)
                    && AppConfig.WordsFilter.TryGetValue(readingGroup, out var characters))
                {
                    // Tests the word itself when IsKanaWord accepts it and the reading otherwise,
                    // using its first character. Items with an empty value never match, and the
                    // catch-all group key inverts the test.
                    items = items.Where(item =>
                    {
                        var value = RegexPolicy.IsKanaWord(item.word) ? item.word : item.reading;
                        if (value.Length == 0)
                        {
                            return false;
                        }
                        var contains = characters.Contains(value[0]);
                        return readingGroup == "英数字、その他" ? !contains : contains;
                    });
                }
                var filteredDictionary = EmptyDictionary();
                filteredDictionary.dictionaryGroup.enable = snapshot.dictionaryGroup.enable;
                filteredDictionary.dictionaryGroup.dictionary = items.ToArray();
                return (WordList: wordFilter, Dictionary: filteredDictionary);
            });
            // Checked again after the worker finishes, because the view may have changed while it
            // ran.
            if (!CurrentView())
            {
                return;
            }

            UpdateDictionaryColumnUi();
            if (readingGroup == null)
            {
                UserWordListBox.ItemsSource = result.WordList;
            }
            SetDictionaryListSource(result.Dictionary);
            PerformanceDiagnostic.Record(PerformanceScreen.Dictionary, PerformanceStage.DataReady, started);
            needsDictionaryViewRefresh = false;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            if (CurrentView())
            {
                PopupHelper.ShowMessage(MessageDefault.CommonMessage);
            }
        }
        finally
        {
            // Only the latest refresh clears the loading state. An older one finishing late must
            // not end the busy display of a newer one.
            if (version == dictionaryViewVersion && lifetime == dictionaryLifetime)
            {
                SetDictionaryLoading(false);
            }
        }
    }

    /// <summary>
    /// Waits for DictionaryStore to finish preparing the user's local files, then reads the three
    /// files on one worker thread. Results are kept only if the same lifetime, the same user and a
    /// loaded control still apply.
    /// </summary>
    private async Task LoadLocalDictionariesAsync()
    {
        int lifetime = dictionaryLifetime;
        var user = AppContext.User;
        bool Current()
        {
            return lifetime == dictionaryLifetime
                && IsLoaded
                && ReferenceEquals(user, AppContext.User);
        }

        // Setting the flag before SetDictionaryLoading keeps the screen busy across both the wait
        // and the file reads.
        loadingLocalDictionaries = true;
        SetDictionaryLoading(true);
        try
        {
            await DictionaryStore.WaitForLocalPreparationAsync(user);
            if (!Current())
            {
                return;
            }
            var result = await Task.Run(() => (
                LoadLocalDictionary(AppConfig.UserDictionaryPath),
                LoadLocalDictionary(AppConfig.ImportDictionaryPath),
                LoadLocalDictionary(AppConfig.DownloadDictionaryPath)));
            if (!Current())
            {
                return;
            }
            userDictionary = result.Item1;
            importDictionary = result.Item2;
            downloadDictionary = result.Item3;
            needsLocalDictionaryLoad = false;
        }
        finally
        {
            // The flag must be cleared before RefreshDictionaryViewAsync, which returns at once
            // while it is set. When the lifetime has changed, Unloaded has already reset these
            // flags.
            if (lifetime == dictionaryLifetime)
            {
                loadingLocalDictionaries = false;
                if (Current())
                {
                    await RefreshDictionaryViewAsync();
                }
                else
                {
                    SetDictionaryLoading(false);
                }
            }
        }
    }

    /// <summary>
    /// Runs on a worker thread and uses only static members. A missing file, or one that fails to
    /// load, yields an empty enabled dictionary, and the failure is logged.
    /// </summary>
    private static Dictionary LoadLocalDictionary(string path)
    {
        var dictionary = EmptyDictionary();
        try
        {
            if (File.Exists(path))
            {
                XmlManager.Load(path, ref dictionary);
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
        return dictionary;
    }

    /// <summary>
    /// Refuses to start while a sync or local load runs, or while unloaded. Reload requests from
    /// the sync are posted to the dispatcher and run only for a session still reported current.
    /// Errors are shown only if the control, user and lifetime are unchanged.
    /// </summary>
    private async Task RefreshCloudDictionariesAsync()
    {
        if (synchronizingCloudDictionaries || loadingLocalDictionaries || !IsLoaded)
        {
            return;
        }
        int lifetime = dictionaryLifetime;
        var user = AppContext.User;
        synchronizingCloudDictionaries = true;
        DictUpdateBtn.IsEnabled = false;
        try
        {
            var success = await DictionaryStore.SynchronizeForUserAsync(
                user,
                false,
                session =>
                {
                    // Dispatcher.InvokeAsync posts the board reload to this control's dispatcher,
                    // and the check before it skips posting once shutdown has begun.
                    if (mainWindow == null || Dispatcher.HasShutdownStarted)
                    {
                        return;
                    }
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (session.IsCurrent)
                        {
                            mainWindow.ReloadPrimaryBoardDictionary();
                        }
                    });
                },
                null);
            if (!success && lifetime == dictionaryLifetime && IsLoaded && ReferenceEquals(user, AppContext.User))
            {
                PopupHelper.ShowMessage(MessageDefault.CommonMessage);
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            if (lifetime == dictionaryLifetime && IsLoaded && ReferenceEquals(user, AppContext.User))
            {
                PopupHelper.ShowMessage(MessageDefault.CommonMessage);
            }
        }
        finally
        {
            // After an unload the flag was already reset, so an old sync must not change the state
            // of the new lifetime.
            if (lifetime == dictionaryLifetime)
            {
                synchronizingCloudDictionaries = false;
                DictUpdateBtn.IsEnabled = !loadingLocalDictionaries;
            }
        }
    }

    /// <summary>
    /// Marked-row keys that survive search and group refreshes, so a row is marked again when it
    /// reappears. They are cleared on every tab switch.
    /// </summary>
    private readonly HashSet<string> selectedDictionaryItemKeys = new HashSet<string>();

    /// <summary>
    /// Named elements and the DictionaryBulkButton style exist only after InitializeComponent, and
    /// InitializeBulkActions depends on both. The localized strings go into Resources so the XAML's
    /// DynamicResource references resolve to them.
    /// </summary>
    private UserControlDictionaryEdit()
    {
        InitializeComponent();
        InitializeLoadingLifecycle();
        foreach (var key in new[] { "DictionaryLocalGroup", "DictionaryCloudGroup", "DictionaryReadingFilter", "DictionarySearchReading", "DictionarySelectAll" })
        {
            Resources[key] = DictionaryText(key);
        }
        InitializeBulkActions();
    }

    /// <summary>
    /// Falls back to the key itself, so a missing resource string shows its key instead of null.
    /// </summary>
    private static string DictionaryText(string key) => ZalreLia.Properties.Resources.ResourceManager.GetString(key, ZalreLia.Properties.Resources.Culture) ?? key;

    /// <summary>
    /// Shows the loading state straight away and leaves the actual file load to the Loaded event.
    /// </summary>
    public UserControlDictionaryEdit(MainWindow _mainWindow) : this()
    {
        mainWindow = _mainWindow;
        needsLocalDictionaryLoad = true;
        DictionaryLoadingRegion.IsLoading = true;
    }

    /// <summary>
    /// SelectionChanged is a routed event, so the source check ignores selections bubbling from
    /// nested selectors. The null check covers the first tab's IsSelected being applied during
    /// InitializeComponent, before later elements exist. Search text is cleared under the guard, so
    /// only one refresh runs.
    /// </summary>
    public async void DictionarySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, DictionaryTabControl) || UserWordListBox == null)
        {
            return;
        }

        selectedDictionaryItemKeys.Clear();
        WordRegisterBtn.Visibility = TabUserDict.IsSelected ? Visibility.Visible : Visibility.Hidden;
        updatingDictionaryFilters = true;
        SearchBoxUser.Text = string.Empty;
        UserWordListBox.SelectedItem = null;
        updatingDictionaryFilters = false;
        await RefreshDictionaryViewAsync();
    }

    /// <summary>
    /// Synchronous display used after import and download. Advancing the version cancels any
    /// refresh in flight. The passed dictionary's array is sorted in place, so the caller's object
    /// changes.
    /// </summary>
    public void DisplayDictionary(ZalreLia.Models.Dictionary dict)
    {
        dictionaryViewVersion++;
        SetDictionaryLoading(false);
        EnsureDictionaryStructure(dict);
        dict.dictionaryGroup.dictionary = SortDictionary(dict.dictionaryGroup.dictionary);
        UpdateDictionaryColumnUi();
        UserWordListBox.ItemsSource = UpdateWordListFilter(dict);
        SetDictionaryListSource(dict);
    }

    /// <summary>
    /// Builds row view models for the list. On non-user tabs controlEnable is false, so editing is
    /// disabled. On the user tab a disabled group shows every row as off, while other tabs keep
    /// each row's own flag. Rows without a colour get the panel text colour written into the source
    /// item. Errors are logged and the rows built so far are returned.
    /// </summary>
    public List<UserDictionaryListBoxInfo> GetUserDictionaryItemlListBoxSource(ZalreLia.Models.Dictionary src)
    {
        var items = new List<UserDictionaryListBoxInfo>();
        try
        {
            EnsureDictionaryStructure(src);
            bool enable = true;
            bool isValidEnable = true;
            if (!src.dictionaryGroup.enable || !TabUserDict.IsSelected)
            {
                enable = false;
            }
            foreach (var row in src.dictionaryGroup.dictionary)
            {
                bool rowEnable = row.enable;
                if (!enable && TabUserDict.IsSelected)
                {
                    rowEnable = false;
                }
                if (row.color == null)
                {
                    row.color = AppContext.Settings.StreammingPanelProperties.TextColor;
                }
                var item = new UserDictionaryListBoxInfo()
                {
                    word = row.word,
                    reading = row.reading,
                    enable = rowEnable,
                    priority = row.priority,
                    color = row.color,
                    controlEnable = enable,
                    validEnable = isValidEnable,
                    isMarked = selectedDictionaryItemKeys.Contains(GetDictionaryItemKey(row.word, row.reading))
                };
                items.Add(item);
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
        return items;
    }

    /// <summary>
    /// Looks up the clicked row in userDictionary by word and reading and passes the first match's
    /// index to CWordRegistration. Edit buttons are visible only on the user tab, through their
    /// binding to EditHeaderTextBlock, so searching userDictionary matches the tab shown.
    /// </summary>
    private void ButtonEdit_Click(object sender, RoutedEventArgs e)
    {
        var item = GetListItemInfoFromSender(sender);
        if (item == null)
        {
            return;
        }

        var d = new DictionaryGroupItem
        {
            word = item.word,
            reading = item.reading,
            priority = item.priority,
            enable = item.enable,
            color = item.color
        };
        for (var i = 0; i < userDictionary.dictionaryGroup.dictionary.Length; i++)
        {
            if (userDictionary.dictionaryGroup.dictionary[i].word == d.word && userDictionary.dictionaryGroup.dictionary[i].reading == d.reading)
            {
                var dlg = new CWordRegistration(this, userDictionary, i);
                return;
            }
        }
    }

    /// <summary>
    /// Assigns a new row list each time, then resyncs the select-all box, counts and bulk buttons
    /// with it.
    /// </summary>
    private void SetDictionaryListSource(ZalreLia.Models.Dictionary sourceDictionary)
    {
        EnsureDictionaryStructure(sourceDictionary);
        currentDisplayedDictionary = sourceDictionary;
        UserDictionaryItemlListBox.ItemsSource = GetUserDictionaryItemlListBoxSource(sourceDictionary);
        UpdateBulkSelectionUi();
    }

    /// <summary>
    /// Row edit buttons bind their Visibility to this header, so this one assignment shows or hides
    /// the whole edit column.
    /// </summary>
    private void UpdateDictionaryColumnUi()
    {
        if (EditHeaderTextBlock == null)
        {
            return;
        }
        EditHeaderTextBlock.Visibility = TabUserDict.IsSelected ? Visibility.Visible : Visibility.Collapsed;
    }

    private UserDictionaryListBoxInfo GetListItemInfoFromSender(object sender)
    {
        return (sender as FrameworkElement)?.DataContext as UserDictionaryListBoxInfo;
    }

    /// <summary>
    /// Joins word and reading with a control character, so word "ab" with reading "c" and word "a"
    /// with reading "bc" give different keys.
    /// </summary>
    private static string GetDictionaryItemKey(string word, string reading)
    {
        return word + "\u001F" + reading;
    }

    /// <summary>
    /// Repairs a missing group or item array in place, so later code can read
    /// dictionaryGroup.dictionary directly. A null dictionary is left alone.
    /// </summary>
    private void EnsureDictionaryStructure(ZalreLia.Models.Dictionary dictionary)
    {
        if (dictionary == null)
        {
            return;
        }

        if (dictionary.dictionaryGroup == null)
        {
            dictionary.dictionaryGroup = new DictionaryGroup { enable = true };
        }

        if (dictionary.dictionaryGroup.dictionary == null)
        {
            dictionary.dictionaryGroup.dictionary = Array.Empty<DictionaryGroupItem>();
        }
    }

    /// <summary>
    /// Must agree with GetCurrentDictionaryPath, because bulk saves write this object to that path.
    /// Any tab other than import or download counts as the user tab.
    /// </summary>
    private ZalreLia.Models.Dictionary GetCurrentTabDictionary()
    {
        if (TabImportDict.IsSelected)
        {
            return importDictionary;
        }
        if (TabDownloadDict.IsSelected)
        {
            return downloadDictionary;
        }
        return userDictionary;
    }

    private string GetCurrentDictionaryPath()
    {
        if (TabImportDict.IsSelected)
        {
            return AppConfig.ImportDictionaryPath;
        }
        if (TabDownloadDict.IsSelected)
        {
            return AppConfig.DownloadDictionaryPath;
        }
        return AppConfig.UserDictionaryPath;
    }

    /// <summary>
    /// Merges into a fresh dictionary in the order user, download, import, sorts the result and
    /// replaces AppConfig.totalDictionary without saving it. Each first occurrence is cloned, so
    /// the total never shares item objects with the tab dictionaries.
    /// </summary>
    private void RebuildTotalDictionary()
    {
        EnsureDictionaryStructure(userDictionary);
        EnsureDictionaryStructure(importDictionary);
        EnsureDictionaryStructure(downloadDictionary);

        var merged = new ZalreLia.Models.Dictionary
        {
            dictionaryGroup = new DictionaryGroup
            {
                enable = true,
                dictionary = Array.Empty<DictionaryGroupItem>()
            }
        };
        // Merging is by word with equal enable flags. User item X with reading "a" and import item
        // X with reading "b", both enabled, become one entry with reading "a,b". If the import
        // copy is disabled, both entries are kept.
        merged = MergeDictionary(merged, userDictionary);
        merged = MergeDictionary(merged, downloadDictionary);
        merged = MergeDictionary(merged, importDictionary);
        merged.dictionaryGroup.dictionary = SortDictionary(merged.dictionaryGroup.dictionary);
        AppConfig.totalDictionary = merged;
    }

    /// <summary>
    /// Derives the toolbar from the listed rows. With 5 rows and 2 marked, select-all is unchecked,
    /// delete is visible and the selected count shows 2. Open bulk menus are closed because their
    /// captured selection no longer matches.
    /// </summary>
    private void UpdateBulkSelectionUi()
    {
        if (SelectAllCheckBox == null || BulkDeleteButton == null)
        {
            return;
        }

        isUpdatingSelectionUi = true;
        try
        {
            var list = (UserDictionaryItemlListBox.ItemsSource as IEnumerable<UserDictionaryListBoxInfo>)?.ToList()
                       ?? new List<UserDictionaryListBoxInfo>();
            var hasRows = list.Count > 0;
            var checkedCount = list.Count(x => x.isMarked);

            // Checked only when at least one row exists and all listed rows are marked, so an
            // empty list never shows as fully selected.
            SelectAllCheckBox.IsChecked = hasRows && checkedCount == list.Count;
            BulkDeleteButton.Visibility = checkedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            DictionaryCount.Text = string.Format(DictionaryText("DictionaryVisibleCount"), list.Count);
            DictionarySelectedCount.Text = string.Format(DictionaryText("DictionarySelectedCount"), checkedCount);
            DictionarySelectedCount.Visibility = BulkDeleteButton.Visibility;
            DictionaryBulkActions.Visibility = BulkDeleteButton.Visibility;
            CloseBulkMenus();
        }
        finally
        {
            isUpdatingSelectionUi = false;
        }
    }

    /// <summary>
    /// Updates the row's flag and the shared key set together, so they never disagree for that row.
    /// </summary>
    private void SetSelectedStateForItem(UserDictionaryListBoxInfo item, bool isSelected)
    {
        if (item == null)
        {
            return;
        }

        var key = GetDictionaryItemKey(item.word, item.reading);
        item.isMarked = isSelected;

        if (isSelected)
        {
            selectedDictionaryItemKeys.Add(key);
        }
        else
        {
            selectedDictionaryItemKeys.Remove(key);
        }
    }

    /// <summary>
    /// Marks or unmarks only the listed rows, and marks on rows hidden by a filter stay as they
    /// are. Items.Refresh recreates the row containers so their OneWay isMarked bindings read the
    /// new values.
    /// </summary>
    private void ToggleCurrentPageSelection(bool isSelected)
    {
        var list = (UserDictionaryItemlListBox.ItemsSource as IEnumerable<UserDictionaryListBoxInfo>)?.ToList();
        if (list == null)
        {
            return;
        }

        foreach (var item in list)
        {
            SetSelectedStateForItem(item, isSelected);
        }
        UserDictionaryItemlListBox.Items.Refresh();
        UpdateBulkSelectionUi();
    }

    /// <summary>
    /// Asks for confirmation, then removes every item in the tab dictionary whose key matches a
    /// marked row, duplicates included. It re-sorts and rebuilds the total, and writes both files.
    /// If saving fails, the old items and total are put back and the failure is shown. Otherwise it
    /// clears the deleted keys from the marks and refreshes the group list and rows.
    /// </summary>
    private async Task DeleteSelectedDictionaryItemsAsync()
    {
        var itemsToDelete = (UserDictionaryItemlListBox.ItemsSource as IEnumerable<UserDictionaryListBoxInfo>)?
            .Where(x => x.isMarked)
            .ToList();

        if (itemsToDelete == null || itemsToDelete.Count == 0)
        {
            return;
        }

        if (!await AppDialogService.ConfirmAsync(
                MainWindow.Instance,
                ZalreLia.Properties.Resources.DeleteConfirm,
                ZalreLia.Properties.Resources.DoDelete,
                ZalreLia.Properties.Resources.Cancel,
                null,
                false))
        {
            return;
        }

        var currentDictionary = GetCurrentTabDictionary();
        EnsureDictionaryStructure(currentDictionary);
        // Captured before deleting, so the list can be rebuilt with the same rows that were
        // visible, minus the deleted ones.
        HashSet<string> visibleItemKeys =
            new HashSet<string>((UserDictionaryItemlListBox.ItemsSource as IEnumerable<UserDictionaryListBoxInfo>
             ?? Enumerable.Empty<UserDictionaryListBoxInfo>())
                .Select(x => GetDictionaryItemKey(x.word, x.reading)));

        HashSet<string> deleteKeys =
            new HashSet<string>(itemsToDelete.Select(x => GetDictionaryItemKey(x.word, x.reading)));
        var updatedDictionaryItems = currentDictionary.dictionaryGroup.dictionary
            .Where(x => !deleteKeys.Contains(GetDictionaryItemKey(x.word, x.reading)))
            .ToArray();
        var originalItems = currentDictionary.dictionaryGroup.dictionary;
        var oldTotal = AppConfig.totalDictionary;
        currentDictionary.dictionaryGroup.dictionary = SortDictionary(updatedDictionaryItems);
        RebuildTotalDictionary();

        // Runs the save and the list update on the application's UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                SaveBulkDictionaries(GetCurrentDictionaryPath(), currentDictionary, AppConfig.TotalDictionaryPath, AppConfig.totalDictionary);
            }
            catch (Exception ex)
            {
                currentDictionary.dictionaryGroup.dictionary = originalItems;
                AppConfig.totalDictionary = oldTotal;
                ClsLog.Error(ex);
                PopupHelper.ShowMessage(DictionaryText("DictionaryBulkSaveFailed"));
                return;
            }

            foreach (var key in deleteKeys)
            {
                selectedDictionaryItemKeys.Remove(key);
            }

            UserWordListBox.ItemsSource = UpdateWordListFilter(currentDictionary);
            RefreshDictionaryListAfterDelete(currentDictionary, visibleItemKeys, deleteKeys);
        });
        MainWindow.Instance?.ReloadPrimaryBoardDictionary();
    }

    /// <summary>
    /// With no search text and no selected group, the whole dictionary is shown. Otherwise only
    /// previously listed, undeleted rows are kept, which preserves the filtered view without
    /// filtering again.
    /// </summary>
    private void RefreshDictionaryListAfterDelete(ZalreLia.Models.Dictionary currentDictionary, HashSet<string> visibleItemKeys, HashSet<string> deleteKeys)
    {
        if (string.IsNullOrWhiteSpace(SearchBoxUser.Text) && UserWordListBox.SelectedItem == null)
        {
            SetDictionaryListSource(currentDictionary);
            return;
        }

        var filteredItems = currentDictionary.dictionaryGroup.dictionary
            .Where(x =>
            {
                var key = GetDictionaryItemKey(x.word, x.reading);
                return visibleItemKeys.Contains(key) && !deleteKeys.Contains(key);
            })
            .ToArray();

        var updatedDictionary = new ZalreLia.Models.Dictionary
        {
            dictionaryGroup = new DictionaryGroup
            {
                enable = currentDictionary.dictionaryGroup.enable,
                dictionary = filteredItems
            }
        };
        SetDictionaryListSource(updatedDictionary);
    }

    private async void BulkDeleteButton_Click(object sender, RoutedEventArgs e) => await DeleteSelectedDictionaryItemsAsync();

    /// <summary>
    /// Marks the click as handled so it stops bubbling. The selection change itself is handled by
    /// the Checked and Unchecked handlers.
    /// </summary>
    private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e) => e.Handled = true;

    /// <summary>
    /// Changes made by UpdateBulkSelectionUi are ignored, so only user clicks select or clear all
    /// rows.
    /// </summary>
    private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (isUpdatingSelectionUi)
        {
            return;
        }
        ToggleCurrentPageSelection(true);
    }

    private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (isUpdatingSelectionUi)
        {
            return;
        }
        ToggleCurrentPageSelection(false);
    }

    private void RowSelectCheckBox_Click(object sender, RoutedEventArgs e) => e.Handled = true;

    /// <summary>
    /// Items.Refresh recreates checkboxes whose bindings raise Checked again for rows already
    /// marked. The key check turns those into no-ops instead of looping into another refresh.
    /// </summary>
    private void RowSelectCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (isUpdatingSelectionUi)
        {
            return;
        }
        var item = GetListItemInfoFromSender(sender);
        if (item == null || selectedDictionaryItemKeys.Contains(GetDictionaryItemKey(item.word, item.reading)))
        {
            return;
        }
        SetSelectedStateForItem(item, true);
        UserDictionaryItemlListBox.Items.Refresh();
        UpdateBulkSelectionUi();
    }

    /// <summary>
    /// Mirrors the Checked handler: rows whose key is not marked are skipped, so unchecks raised by
    /// rebuilt rows do nothing.
    /// </summary>
    private void RowSelectCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (isUpdatingSelectionUi)
        {
            return;
        }
        var item = GetListItemInfoFromSender(sender);
        if (item == null || !selectedDictionaryItemKeys.Contains(GetDictionaryItemKey(item.word, item.reading)))
        {
            return;
        }
        SetSelectedStateForItem(item, false);
        UserDictionaryItemlListBox.Items.Refresh();
        UpdateBulkSelectionUi();
    }

    private void WordRegister_Click(object sender, RoutedEventArgs e)
    {
        // A null dictionary and index -1 are what this constructor receives for a new word, unlike
        // the row edit path.
        var dlg = new CWordRegistration(this, null, -1);
    }

    /// <summary>
    /// Returns one entry per WordsFilter key, in the dictionary's key order. An entry is enabled
    /// when at least one item's first character, taken from the word when IsKanaWord accepts it and
    /// otherwise from the reading, is in that group's character set. The catch-all key is enabled
    /// when some item's character is not in its set. The filter list's style binds each row's
    /// IsEnabled to this flag.
    /// </summary>
    public List<WordInfo> UpdateWordListFilter(ZalreLia.Models.Dictionary dictionary)
    {
        List<DictionaryGroupItem> dictionaryItems = new List<DictionaryGroupItem>();
        if (dictionary != null && dictionary.dictionaryGroup != null)
        {
            dictionaryItems = dictionary.dictionaryGroup.dictionary.ToList();
        }

        List<WordInfo> wordsFliter = new List<WordInfo>();
        var keys = AppConfig.WordsFilter.Keys.ToArray();
        for (var i = 0; i < AppConfig.WordsFilter.Count; i++)
        {
            var wordInfo = new WordInfo();
            wordInfo.word_text = keys[i];
            wordInfo.isEnabled = false;
            if (wordInfo.word_text.Equals("英数字、その他") == false)
            {
                if (dictionaryItems.Where(w =>
                {
                    string keyText = "";
                    if (RegexPolicy.IsKanaWord(w.word))
                    {
                        keyText = w.word;
                    }
                    else
                    {
                        keyText = w.reading;
                    }
                    return keyText.Length > 0 && AppConfig.WordsFilter[wordInfo.word_text].Contains(keyText[0]);
                }).Count() > 0)
                {
                    wordInfo.isEnabled = true;
                }
            }
            else
            {
                if (dictionaryItems.Where(w =>
                {
                    string keyText = "";
                    if (RegexPolicy.IsKanaWord(w.word))
                    {
                        keyText = w.word;
                    }
                    else
                    {
                        keyText = w.reading;
                    }
                    return keyText.Length > 0 && AppConfig.WordsFilter[wordInfo.word_text].Contains(keyText[0]) == false;
                }).Count() > 0)
                {
                    wordInfo.isEnabled = true;
                }
            }
            wordsFliter.Add(wordInfo);
        }

        return wordsFliter;
    }

    /// <summary>
    /// Starts a cloud sync. RefreshCloudDictionariesAsync ignores the click while a sync or local
    /// load is running.
    /// </summary>
    private async void DictUpdate_Click(object sender, RoutedEventArgs e) => await RefreshCloudDictionariesAsync();

    /// <summary>
    /// Reads the user dictionary from disk rather than using the in-memory copy, and returns
    /// without output when the group is disabled or empty. Entries are keyed by word, so a later
    /// row with the same word replaces an earlier one. FontColorHex is written as empty here.
    /// </summary>
    private void DictExport_Click(object sender, RoutedEventArgs e)
    {
        ZalreLia.Models.Dictionary dictionary = new ZalreLia.Models.Dictionary();
        PList pList = new PList();

        try
        {
            XmlManager.Load(AppConfig.UserDictionaryPath, ref dictionary);
        }
        catch (Exception ex) // 不正なXMLの場合はで置き換える
        {
            dictionary = new ZalreLia.Models.Dictionary();
            ClsLog.Error(ex);
        }
        if (dictionary.dictionaryGroup == null || dictionary.dictionaryGroup.enable == false || dictionary.dictionaryGroup.dictionary == null || dictionary.dictionaryGroup.dictionary.Length == 0)
        {
            return;
        }

        foreach (var row in dictionary.dictionaryGroup.dictionary)
        {
            var value = new
            {
                Reading = row.reading,
                Priority = row.priority,
                IsEnable = row.enable,
                IsEnglish = row.isEnglish,
                partOfSpeech = row.partOfSpeech,
                FontColorHex = ""
            };
            pList[row.word] = value;
        }
        pList.Save();
    }

    /// <summary>
    /// Builds the same entries as export but includes each row's colour. The result of ServerSave
    /// picks the message, and the message window is flagged as an error on failure.
    /// </summary>
    private void DictUpload_Click(object sender, RoutedEventArgs e)
    {
        var dictionary = new ZalreLia.Models.Dictionary();
        var pList = new PList();
        try
        {
            XmlManager.Load(AppConfig.UserDictionaryPath, ref dictionary);
        }
        catch (Exception ex) // 不正なXMLの場合はで置き換える
        {
            dictionary = new ZalreLia.Models.Dictionary();
            ClsLog.Error(ex);
        }

        if (dictionary.dictionaryGroup == null || dictionary.dictionaryGroup.enable == false || dictionary.dictionaryGroup.dictionary == null || dictionary.dictionaryGroup.dictionary.Length == 0)
        {
            return;
        }
        foreach (var row in dictionary.dictionaryGroup.dictionary)
        {
            var value = new
            {
                Reading = row.reading,
                Priority = row.priority,
                IsEnable = row.enable,
                IsEnglish = row.isEnglish,
                partOfSpeech = row.partOfSpeech,
                FontColorHex = row.color
            };
            pList[row.word] = value;
        }

        string message = "";
        bool saved = pList.ServerSave();

        if (saved)
        {
            message = ZalreLia.Properties.Resources.DictionaryUploadSuccess;
        }
        else
        {
            message = ZalreLia.Properties.Resources.DictionaryUploadFailure;
        }
        cWarningMsg = new CWarningMsg(mainWindow, !saved);
        cWarningMsg.txtMessage.Text = message;
        cWarningMsg.Show();
    }

    /// <summary>
    /// Converts each plist entry into an item, reading fields by key and using the panel text
    /// colour when FontColorHex is absent. Matching is by word alone. A match gains any readings it
    /// lacks and takes the incoming priority and enable flag. For example, base reading "a,b"
    /// merged with incoming "b,c" gives "a,b,c".
    /// </summary>
    private ZalreLia.Models.Dictionary MergeDictionary(ZalreLia.Models.Dictionary baseDict, PList plist)
    {
        if (baseDict.dictionaryGroup == null)
        {
            baseDict.dictionaryGroup = new DictionaryGroup { enable = true };
        }

        if (baseDict.dictionaryGroup.dictionary == null)
        {
            baseDict.dictionaryGroup.dictionary = new DictionaryGroupItem[0];
        }

        List<DictionaryGroupItem> baseDictionary = baseDict.dictionaryGroup.dictionary.ToList();

        foreach (var kvp in plist)
        {
            string word = kvp.Key;
            dynamic value = kvp.Value;

            DictionaryGroupItem newItem = new DictionaryGroupItem()
            {
                word = word,
                reading = (string)value["Reading"],
                priority = (bool)value["Priority"],
                enable = (bool)value["IsEnable"],
                isEnglish = (bool)value["IsEnglish"],
                color = (string)(value.ContainsKey("FontColorHex") ? value["FontColorHex"] : AppContext.Settings.StreammingPanelProperties.TextColor)
            };

            int index = baseDictionary.FindIndex(a => a.word == newItem.word);

            if (index >= 0)
            {
                var current = baseDictionary[index];
                var bs = current.reading.Split(',');
                foreach (var reading in newItem.reading.Split(','))
                {
                    if (bs.Contains(reading) == false)
                    {
                        // An empty existing reading takes the new reading without a leading comma.
                        current.reading += ((current.reading != "") ? ("," + reading) : reading);
                    }

                    current.priority = newItem.priority;
                    current.enable = newItem.enable;
                }
            }
            else
            {
                baseDictionary.Add(newItem);
            }
        }

        baseDict.dictionaryGroup.dictionary = baseDictionary.ToArray();
        return baseDict;
    }

    /// <summary>
    /// Matches an entry only when both word and enable flag are equal. A match gains missing
    /// readings and takes the incoming priority, enable and isEnglish values while keeping its own
    /// colour and part of speech. Unmatched items are added as clones, so the base never holds the
    /// source's objects.
    /// </summary>
    private ZalreLia.Models.Dictionary MergeDictionary(ZalreLia.Models.Dictionary baseDict, ZalreLia.Models.Dictionary dstDict)
    {
        if (baseDict.dictionaryGroup == null)
        {
            baseDict.dictionaryGroup = new DictionaryGroup { enable = true };
        }

        if (baseDict.dictionaryGroup.dictionary == null)
        {
            baseDict.dictionaryGroup.dictionary = new DictionaryGroupItem[0];
        }

        List<DictionaryGroupItem> baseDictionary = baseDict.dictionaryGroup.dictionary.ToList();

        foreach (var item in dstDict.dictionaryGroup.dictionary.ToList())
        {
            int index = baseDictionary.FindIndex(a => a.word == item.word && a.enable == item.enable);
            if (index >= 0)
            {
                var current = baseDictionary[index];
                var bs = current.reading.Split(',');
                foreach (var reading in item.reading.Split(','))
                {
                    if (bs.Contains(reading) == false)
                    {
                        current.reading += ((current.reading != "") ? ("," + reading) : reading);
                    }
                    current.priority = item.priority;
                    current.enable = item.enable;
                    current.isEnglish = item.isEnglish;
                }
            }
            else
            {
                baseDictionary.Add(CloneDictionaryItem(item));
            }
        }

        baseDict.dictionaryGroup.dictionary = baseDictionary.ToArray();
        return baseDict;
    }

    /// <summary>
    /// A field-by-field copy. The fields are strings and value types, so edits to the copy never
    /// reach the original.
    /// </summary>
    private static DictionaryGroupItem CloneDictionaryItem(DictionaryGroupItem item)
    {
        return new DictionaryGroupItem
        {
            word = item.word,
            reading = item.reading,
            priority = item.priority,
            enable = item.enable,
            isEnglish = item.isEnglish,
            partOfSpeech = item.partOfSpeech,
            color = item.color
        };
    }

    /// <summary>
    /// Builds the import dictionary from the chosen plist alone, replacing the previous import
    /// file's contents. It then reloads the user and download files, with empty fallbacks, and
    /// merges the total in the same order as RebuildTotalDictionary. Both files are saved, memory
    /// is updated and the import tab is shown. Any exception is logged and reported as an import
    /// failure.
    /// </summary>
    private void DictImport_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
        ofd.Filter = ".plist|*.plist";
        ofd.RestoreDirectory = true;
        if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            bool isSucceeded = false;
            try
            {
                PList str = new PList(ofd.FileName);

                ZalreLia.Models.Dictionary total = new ZalreLia.Models.Dictionary();
                ZalreLia.Models.Dictionary user = new ZalreLia.Models.Dictionary();
                ZalreLia.Models.Dictionary download = new ZalreLia.Models.Dictionary();
                ZalreLia.Models.Dictionary import = new ZalreLia.Models.Dictionary();
                try
                {
                    XmlManager.Load(AppConfig.UserDictionaryPath, ref user);
                }
                catch
                {
                    user = new ZalreLia.Models.Dictionary();
                }
                try
                {
                    XmlManager.Load(AppConfig.DownloadDictionaryPath, ref download);
                }
                catch
                {
                    download = new ZalreLia.Models.Dictionary();
                }
                EnsureDictionaryStructure(user);
                EnsureDictionaryStructure(download);
                import = MergeDictionary(import, str);
                XmlManager.Save(AppConfig.ImportDictionaryPath, import);
                total = MergeDictionary(total, user);
                total = MergeDictionary(total, download);
                total = MergeDictionary(total, import);
                XmlManager.Save(AppConfig.TotalDictionaryPath, total);
                importDictionary = import;
                AppConfig.totalDictionary = total;
                ShowDictionaryTab(TabImportDict, importDictionary);
                isSucceeded = true;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            ShowDictionaryResult(isSucceeded ? ZalreLia.Properties.Resources.DictionaryImportSuccess : ZalreLia.Properties.Resources.DictionaryImportFailure);
        }
    }

    /// <summary>
    /// Downloads the plist to a fixed temp path using a key built from a prefix chosen by schema
    /// version and the user code. An unmatched version leaves the key empty. On success the
    /// download dictionary is rebuilt from that plist alone and merged like an import, and a false
    /// download result is reported as failure without an exception.
    /// </summary>
    private void DictDownload_Click(object sender, RoutedEventArgs e)
    {
        string plistFilePath = Path.Combine(Path.GetTempPath(), "UserDictionary.plist");
        bool isSucceeded = false;
        try
        {
            using (S3Manager s3Manager = new S3Manager(AppContext.User.Version))
            {
                string s3Key = "";
                switch (AppContext.User.Version)
                {
                    case SchemaVersionEnum.Full:
                        s3Key = "c001/" + AppContext.User.UserCode + "/UserDictionary.plist";
                        break;
                    case SchemaVersionEnum.Lite:
                        s3Key = "lite/" + AppContext.User.UserCode + "/UserDictionary.plist";
                        break;
                    case SchemaVersionEnum.ObnoZa2019:
                        s3Key = "dev/" + AppContext.User.UserCode + "/UserDictionary.plist";
                        break;
                    default:
                        break;
                }

                if (s3Manager.S3DownloadFile("user.dictionary", plistFilePath, s3Key) == true)
                {
                    PList pList = new PList(plistFilePath);
                    ZalreLia.Models.Dictionary total = new ZalreLia.Models.Dictionary();
                    ZalreLia.Models.Dictionary user = new ZalreLia.Models.Dictionary();
                    ZalreLia.Models.Dictionary download = new ZalreLia.Models.Dictionary();
                    ZalreLia.Models.Dictionary import = new ZalreLia.Models.Dictionary();
                    try
                    {
                        XmlManager.Load(AppConfig.UserDictionaryPath, ref user);
                    }
                    catch
                    {
                        user = new ZalreLia.Models.Dictionary();
                    }
                    try
                    {
                        XmlManager.Load(AppConfig.ImportDictionaryPath, ref import);
                    }
                    catch
                    {
                        import = new ZalreLia.Models.Dictionary();
                    }
                    EnsureDictionaryStructure(user);
                    EnsureDictionaryStructure(import);
                    download = MergeDictionary(download, pList);
                    XmlManager.Save(AppConfig.DownloadDictionaryPath, download);
                    total = MergeDictionary(total, user);
                    total = MergeDictionary(total, download);
                    total = MergeDictionary(total, import);
                    XmlManager.Save(AppConfig.TotalDictionaryPath, total);
                    downloadDictionary = download;
                    AppConfig.totalDictionary = total;
                    ShowDictionaryTab(TabDownloadDict, downloadDictionary);
                    isSucceeded = true;
                }
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }

        ShowDictionaryResult(isSucceeded ? ZalreLia.Properties.Resources.DictionaryDownloadSuccess : ZalreLia.Properties.Resources.DictionaryDownloadFailure);
    }

    /// <summary>
    /// Setting SelectedItem can raise DictionarySelectionChanged, which starts a refresh that
    /// pauses at its first yield. DisplayDictionary then advances the version, so that refresh
    /// discards its result and the directly shown dictionary stays on screen.
    /// </summary>
    private void ShowDictionaryTab(TabItem tab, ZalreLia.Models.Dictionary dictionary)
    {
        DictionaryTabControl.SelectedItem = tab;
        DisplayDictionary(dictionary);
        WordRegisterBtn.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// The error flag comes from comparing the text with the two failure strings, so callers must
    /// pass those exact resource values.
    /// </summary>
    private void ShowDictionaryResult(string message)
    {
        bool isError = message == ZalreLia.Properties.Resources.DictionaryDownloadFailure || message == ZalreLia.Properties.Resources.DictionaryImportFailure;
        cWarningMsg = new CWarningMsg(mainWindow, isError);
        cWarningMsg.txtMessage.Text = message;
        cWarningMsg.Show();
    }

    /// <summary>
    /// Works like the dictionary overload but always tests the first character of word_reading. An
    /// empty input returns an empty list rather than one disabled entry per group.
    /// </summary>
    public List<WordInfo> UpdateWordListFilter(List<WordDetail> wordDetails)
    {
        List<WordInfo> wordsFliter = new List<WordInfo>();
        if (wordDetails.Count > 0)
        {
            var keys = AppConfig.WordsFilter.Keys.ToArray();
            for (int i = 0; i < AppConfig.WordsFilter.Count; i++)
            {
                WordInfo wordInfo = new WordInfo();
                wordInfo.word_text = keys[i];
                wordInfo.isEnabled = false;
                if (wordInfo.word_text.Equals("英数字、その他") == false)
                {
                    if (wordDetails.Where(w => AppConfig.WordsFilter[wordInfo.word_text].Contains(w.word_reading[0])).Count() > 0)
                    {
                        wordInfo.isEnabled = true;
                    }
                }
                else
                {
                    if (wordDetails.Where(w => AppConfig.WordsFilter[wordInfo.word_text].Contains(w.word_reading[0]) == false).Count() > 0)
                    {
                        wordInfo.isEnabled = true;
                    }
                }
                wordsFliter.Add(wordInfo);
            }
        }

        return wordsFliter;
    }

    /// <summary>
    /// Loads only models whose file extension equals ".xml" exactly, flattens their entries and
    /// stores each loaded dictionary back on its model. dicIndex counts every model, including
    /// skipped ones, so it stays equal to the model's position in DicModels.
    /// </summary>
    private List<WordDetail> SystemDictionaryItemsGets()
    {
        List<WordDetail> wordDetails = new List<WordDetail>();
        int dicIndex = 0;
        foreach (DicModel dicData in DictionaryStore.DicModels)
        {
            if (Path.GetExtension(dicData.FileName).Equals(".xml"))
            {
                ZalreLia.Models.Dictionary pDictionary = new ZalreLia.Models.Dictionary();
                try
                {
                    XmlManager.Load(dicData.FilePath, ref pDictionary);
                    DictionaryToListWordDetail(pDictionary, dicData.Index.ToString(), dicIndex, ref wordDetails);
                    dicData.dictionary = pDictionary;
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            }
            dicIndex++;
        }

        return wordDetails;
    }

    /// <summary>
    /// index numbers entries from 0 within one dictionary, word_no carries the model's Index and
    /// word_type holds the word text.
    /// </summary>
    private void DictionaryToListWordDetail(ZalreLia.Models.Dictionary dictionaryRef, string no, int dicIndex, ref List<WordDetail> wordDetails)
    {
        if (dictionaryRef != null && wordDetails != null)
        {
            var idx = -1;
            foreach (var list in dictionaryRef.dictionaryGroup.dictionary)
            {
                wordDetails.Add(new WordDetail()
                {
                    word_no = no,
                    word_type = list.word,
                    word_reading = list.reading,
                    enable = list.enable,
                    dictionaryIndex = dicIndex,
                    index = ++idx
                });
            }
        }
    }

    /// <summary>
    /// Ignored while a tab change clears the box. Any selected reading group is cleared because
    /// this refresh passes no group, so rows are filtered by search text alone.
    /// </summary>
    private async void SearchBoxUser_TextChanged(Wpf.Ui.Controls.AutoSuggestBox sender, Wpf.Ui.Controls.AutoSuggestBoxTextChangedEventArgs args)
    {
        if (updatingDictionaryFilters || UserWordListBox == null)
        {
            return;
        }
        UserWordListBox.SelectedItem = null;
        await RefreshDictionaryViewAsync();
    }

    /// <summary>
    /// Runs on PreviewMouseDown, so the item is selected here before the refresh. Disabled groups
    /// are ignored. The group list is disabled whenever search text exists, so group filtering only
    /// runs with an empty search.
    /// </summary>
    private async void UserFilterListBoxMouseDownHandle(object sender, MouseButtonEventArgs e)
    {
        if (!(sender is ListBoxItem item) || !item.IsEnabled)
        {
            return;
        }
        item.IsSelected = true;
        await RefreshDictionaryViewAsync((item.Content as WordInfo)?.word_text);
    }

    /// <summary>
    /// Click is raised after the switch has changed state, so its IsChecked value is the requested
    /// new state. Marking the event handled keeps it from reaching the list row.
    /// </summary>
    private void DictionaryEnabled_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Wpf.Ui.Controls.ToggleSwitch toggle)
        {
            UserCheckBoxStateChangedHandle(sender, toggle.IsChecked == true);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Sets the enable flag on the first item with the same word and reading in the current tab's
    /// dictionary and saves that file. It then rebuilds and saves the total, invalidates the ruby
    /// reader configuration and reloads the board dictionary. Save errors are logged and do not
    /// stop the later steps.
    /// </summary>
    private void UserCheckBoxStateChangedHandle(object sender, bool state)
    {
        var info = GetListItemInfoFromSender(sender);
        if (info != null)
        {
            var dictionaryItem = new DictionaryGroupItem
            {
                word = info.word,
                reading = info.reading,
                priority = info.priority,
                enable = info.enable
            };

            if (TabUserDict.IsSelected)
            {
                userDictionary.dictionaryGroup.dictionary
                    .Where(x => x.word == dictionaryItem.word && x.reading == dictionaryItem.reading)
                    .First().enable = state;
                try
                {
                    XmlManager.Save(AppConfig.UserDictionaryPath, userDictionary);
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            }
            else if (TabImportDict.IsSelected)
            {
                var item = importDictionary.dictionaryGroup.dictionary.FirstOrDefault(x => x.word == dictionaryItem.word && x.reading == dictionaryItem.reading);
                if (item != null)
                {
                    item.enable = state;
                    try
                    {
                        XmlManager.Save(AppConfig.ImportDictionaryPath, importDictionary);
                    }
                    catch (Exception ex)
                    {
                        ClsLog.Error(ex);
                    }
                }
            }
            else if (TabDownloadDict.IsSelected)
            {
                var item = downloadDictionary.dictionaryGroup.dictionary.FirstOrDefault(x => x.word == dictionaryItem.word && x.reading == dictionaryItem.reading);
                if (item != null)
                {
                    item.enable = state;
                    try
                    {
                        XmlManager.Save(AppConfig.DownloadDictionaryPath, downloadDictionary);
                    }
                    catch (Exception ex)
                    {
                        ClsLog.Error(ex);
                    }
                }
            }
            try
            {
                RebuildTotalDictionary();
                JapaneseRubyReader.InvalidateConfiguration();
                XmlManager.Save(AppConfig.TotalDictionaryPath, AppConfig.totalDictionary);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            MainWindow.Instance?.ReloadPrimaryBoardDictionary();
        }
    }

    /// <summary>
    /// Puts items whose word, or whose first reading, is accepted by IsKanaWord before all other
    /// items. The first set is sorted by the word when it is kana and otherwise by the first
    /// reading, and the rest are sorted by word. Both sorts use culture-sensitive string
    /// comparison, and List.Sort may reorder items with equal keys.
    /// </summary>
    public DictionaryGroupItem[] SortDictionary(DictionaryGroupItem[] src)
    {
        List<DictionaryGroupItem> ret = new List<DictionaryGroupItem>();

        try
        {
            List<DictionaryGroupItem> l2 = new List<DictionaryGroupItem>();
            List<DictionaryGroupItem> l3 = new List<DictionaryGroupItem>();

            for (var i = 0; i < src.Length; i++)
            {
                var read = src[i].reading.Split(',');
                if (RegexPolicy.IsKanaWord(src[i].word) || RegexPolicy.IsKanaWord(read[0]))
                {
                    l2.Add(src[i]);
                }
                else
                {
                    l3.Add(src[i]);
                }
            }

            l3.Sort((x, y) => { return x.word.CompareTo(y.word); });
            l2.Sort((x, y) =>
            {
                string ax = "", ay = "";
                if (RegexPolicy.IsKanaWord(x.word))
                {
                    ax = x.word;
                }
                else
                {
                    ax = x.reading.Split(',')[0];
                }
                if (RegexPolicy.IsKanaWord(y.word))
                {
                    ay = y.word;
                }
                else
                {
                    ay = y.reading.Split(',')[0];
                }

                return ax.CompareTo(ay);
            });
            ret = l2.Concat(l3).ToList();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return src ?? ret.ToArray();
        }
        return ret.ToArray();
    }
}
