/*
 * Connects a SubtitleEditorSession, which is the window's DataContext, to three areas: the
 * utterance list, the script workspace and the summary pane. Clicks, keys, focus changes and drags
 * become session calls, and session or row property changes feed back into filtering, the bulk
 * bar, toast notices and a deferred auto-scroll to the newest row. Script edits change a
 * ScriptDocumentState and save it through the registration backend inside
 * RunScriptDocumentOperationAsync; the busy flag set there disables the script controls and holds
 * off draft reloads until the save ends. The live summary is rebuilt as Runs diffed against the
 * previous text, and keywords inside it become Hyperlinks that jump back to their source
 * utterance. Window_Closed sets closed, which every async continuation checks before touching the
 * UI, and it removes every subscription.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Threading;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Controls;
using ZalreLia.Speech.AlternativeText;
using ZalreLia.Services.AI;
using ZalreLia.Services.Meetings;
using ZalreLia.Contanst;
using ZalreLia.Properties;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.Controls;
using ZalreLia.Infrastructure.Storage;
using System.Collections.Specialized;

namespace ZalreLia.UI.MessageEditing
{
    /// <summary>
    /// 発言編集、公開前の確認、送信、公開済み内容の訂正を行います。
    /// </summary>
    public partial class SubtitleEditorWindow : ToolWindow
    {
        /// <summary>
        /// Key of the last keyword-link rendering: the displayed text plus the keywords that were
        /// linked. ApplyLiveKeywordLinks skips rebuilding while it is unchanged, and
        /// UnwrapLiveKeywordLinks resets it to null so the next call always rebuilds.
        /// </summary>
        private string keywordRenderKey;
        /// <summary>
        /// The row highlighted after a keyword jump, its Revision at that moment and the UTC time
        /// the highlight expires. RefreshKeywordSourceHighlight compares against these three values
        /// to decide when to drop the highlight.
        /// </summary>
        private SubtitleEditorUtterance keywordSourceRow;
        private int keywordSourceRevision;
        private DateTime keywordSourceHighlightUntil;
        /// <summary>
        /// Pointer position at mouse-down on a script drag grip, in ScriptList coordinates.
        /// ScriptDrag_MouseMove measures the system drag threshold from here.
        /// </summary>
        private Point scriptDragOrigin;
        /// <summary>
        /// Id of the script line armed for dragging by mouse-down. It is cleared on mouse-up, when
        /// the button is no longer pressed, and once the drag threshold is crossed, so one press
        /// starts at most one drag.
        /// </summary>
        private string scriptDragLine;
        /// <summary>
        /// Body editor whose text differs from its line and has not been saved yet. It is cleared
        /// only when a save of this same editor instance succeeds, so a failed or superseded save
        /// leaves it pending for FlushScriptBodyAsync and the closing check.
        /// </summary>
        private TextBox scriptUncommittedBody;
        /// <summary>
        /// The body save in progress. While it is unfinished, SaveScriptBodyAsync hands this task
        /// back to every caller instead of starting a second save.
        /// </summary>
        private Task<bool> scriptBodySaving;
        /// <summary>
        /// Environment.TickCount64 of the last auto-scroll step while dragging. ScriptList_DragOver
        /// uses it to scroll at most once every 100 ms.
        /// </summary>
        private long scriptDragScrollAt;
        /// <summary>
        /// Document state captured when a drag starts. A non-null value means a drag is in
        /// progress: a second drag is refused and the draft text is not reloaded until
        /// EndScriptDragAsync clears it.
        /// </summary>
        private ScriptMatcherState scriptDragSnapshot;
        /// <summary>
        /// Id of the script line that was selected before the drag. It is restored when the reorder
        /// is rolled back.
        /// </summary>
        private string scriptDragSelection;
        private string scriptDraggedId;
        /// <summary>
        /// Session ScriptDocumentVersion at drag start. If the document changes under the drag, the
        /// version no longer matches, and both the preview and the commit are refused.
        /// </summary>
        private int scriptDragVersion;
        /// <summary>
        /// Set by ScriptList_Drop. A drag commits only if DoDragDrop reports Move and this flag is
        /// also true, so a Move effect reported by some other drop target cannot commit the
        /// reorder.
        /// </summary>
        private bool scriptDropAccepted;
        /// <summary>
        /// True while a script load, save, import or delete is running. It disables the script
        /// controls and stops collection changes from replacing the draft text.
        /// </summary>
        private bool scriptRegistrationBusy;
        /// <summary>
        /// Set while ReloadScriptDraft writes ScriptDraftText, so ScriptDraftText_Changed does not
        /// report the change as an unsaved edit.
        /// </summary>
        private bool syncingScriptDraft;
        /// <summary>
        /// Set after the close confirmation has been answered. It lets the Close call that follows
        /// pass ScriptRegistrationClosing without asking again.
        /// </summary>
        private bool discardScriptDraftOnClose;
        /// <summary>
        /// True while a delete or close confirmation dialog is open. It blocks auto-saves on lost
        /// focus, a second dialog, and the buttons that would change the draft underneath the
        /// dialog.
        /// </summary>
        private bool scriptConfirmationOpen;
        /// <summary>
        /// Set while code pushes the session selection into ScriptList, so the SelectionChanged
        /// handler ignores that echo.
        /// </summary>
        private bool syncingScriptSelection;
        private readonly SubtitleEditorSession session;
        /// <summary>
        /// Host callbacks: read and set the recognition state, read the microphone name and level,
        /// and read the meeting name. UpdateLiveState polls them on every timer tick.
        /// </summary>
        private readonly Func<bool> getRecognition;
        private readonly Func<bool, bool> setRecognition;
        private readonly Func<string> getMicrophoneName;
        private readonly Func<double> getLevel;
        private readonly Func<string> getMeetingName;
        /// <summary>
        /// Background-priority timer with a 150 ms interval. Each tick refreshes the microphone
        /// display, expires the keyword highlight, checks session timeouts and advances the live
        /// summary.
        /// </summary>
        private readonly DispatcherTimer liveTimer;
        /// <summary>
        /// Filtered view over session.Rows that RowsList displays. The adjacent-row search and the
        /// auto-scroll both index into this view, so they only ever reach rows that are currently
        /// shown.
        /// </summary>
        private readonly ListCollectionView rowsView;
        /// <summary>
        /// Optional script backend. When it is null, registering, editing and saving scripts are
        /// refused and their buttons stay disabled.
        /// </summary>
        private readonly ISubtitleScriptRegistrationBackend scriptRegistration;
        /// <summary>
        /// Set while SyncPublicationMode writes the radio buttons and the order box, so their
        /// change handlers do not write the same values back to the session.
        /// </summary>
        private bool syncingPublicationMode;
        /// <summary>
        /// Set while the colour picker is being reset from its binding after the session refused a
        /// colour, so the resulting change event is ignored.
        /// </summary>
        private bool restoringScriptColor;
        /// <summary>
        /// followQueued: a follow callback is already on the dispatcher. followRequested: a scroll
        /// is still wanted when that callback runs. Together they merge many requests into one
        /// scroll, and CancelQueuedFollow can void a pending one by clearing the request flag.
        /// </summary>
        private bool followQueued;
        private bool followRequested;
        /// <summary>
        /// Set while FocusUtteranceEditor moves focus into an editor itself, so Editor_GotFocus
        /// does not treat that as the user starting to edit and pause following.
        /// </summary>
        private bool placingUtteranceCaret;
        /// <summary>
        /// Incremented by CancelQueuedFollow. The second scroll pass in RequestFollowLatest runs
        /// only if the value is the same as when the first pass ran.
        /// </summary>
        private int scrollGeneration;
        /// <summary>
        /// Editor that FocusUtteranceEditor focused, with its row's Revision at that moment. While
        /// both still match, HasReadyUtteranceEditor holds, and the focused editor does not count
        /// as an edit that blocks auto-scroll.
        /// </summary>
        private TextBox readyUtteranceEditor;
        private int readyUtteranceRevision;
        /// <summary>
        /// Set first in Window_Closed. Every await continuation and deferred callback checks it
        /// before touching controls or the session.
        /// </summary>
        private bool closed;
        private readonly bool showRecognitionControls;
        /// <summary>
        /// Override cursor that was active before a divider took over the cursor, and the divider
        /// that took it. RestoreDividerCursor puts the old cursor back only if the current override
        /// is still that divider's cursor.
        /// </summary>
        private Cursor previousDividerCursor;
        private GridSplitter cursorOwner;
        /// <summary>
        /// Original backgrounds of Runs that were moved into keyword Hyperlinks.
        /// UnwrapLiveKeywordLinks puts them back, so link colouring never stays on plain text.
        /// </summary>
        private readonly Dictionary<Run, Brush> keywordRunBackgrounds = new();

        /// <summary>
        /// Drag data that carries this window's instance id and the dragged line id.
        /// TryGetScriptDrop rejects drops whose id does not match this window or the current drag.
        /// </summary>
        private sealed record ScriptDragPayload(Guid Window, string LineId);

        /// <summary>
        /// Takes the navigation highlight off the remembered row, if any, and forgets the row. It
        /// is safe to call repeatedly.
        /// </summary>
        private void ClearKeywordSourceHighlight()
        {
            if (keywordSourceRow is not null)
            {
                keywordSourceRow.IsKeywordNavigationTarget = false;
            }

            keywordSourceRow = null;
        }

        /// <summary>
        /// Drops the keyword-jump highlight as soon as any of these holds: the window is hidden,
        /// script mode is on, the 3-second window has expired, the row's Revision has changed since
        /// the jump, the row is no longer in the session, or the list selection has moved off the
        /// row. Both the timer tick and ApplyLiveKeywordLinks call this.
        /// </summary>
        private void RefreshKeywordSourceHighlight()
        {
            if (keywordSourceRow is not null && (!IsVisible
                || session.IsScriptMode
                || DateTime.UtcNow >= keywordSourceHighlightUntil
                || keywordSourceRow.Revision != keywordSourceRevision
                || !session.Rows.Contains(keywordSourceRow)
                || !ReferenceEquals(RowsList.SelectedItem, keywordSourceRow)))
            {
                ClearKeywordSourceHighlight();
            }
        }

        /// <summary>
        /// Flattens the summary body into its Runs in document order. Top-level Runs come first in
        /// their own position, and Runs nested one level inside a Hyperlink are included in place;
        /// any other inline contributes nothing.
        /// </summary>
        private IEnumerable<Run> LiveSummaryRuns()
        {
            // ハイパーリンクは押下後から非同期確定前まで要約本文に残り得るため、常に走査対象へ含める。
            // これにより、適用済み行が再利用された場合も古いハイライトを確実に消去できる。
            return LiveSummaryBody.Inlines.Cast<Inline>()
                .SelectMany(inline => inline is Run run ? new[] { run }
                    : inline is Hyperlink link ? link.Inlines.OfType<Run>()
                    : Array.Empty<Run>());
        }

        /// <summary>
        /// Turns every keyword Hyperlink back into plain Runs. Each Run is inserted just before its
        /// link, which keeps the text order (the link's runs a and b become a b, then the link,
        /// which is then removed), and it gets back the background saved when it was linked.
        /// </summary>
        private void UnwrapLiveKeywordLinks()
        {
            foreach (var link in LiveSummaryBody.Inlines.OfType<Hyperlink>().ToArray())
            {
                foreach (var run in link.Inlines.OfType<Run>().ToArray())
                {
                    if (keywordRunBackgrounds.Remove(run, out var background))
                    {
                        run.Background = background;
                    }
                    link.Inlines.Remove(run);
                    LiveSummaryBody.Inlines.InsertBefore(link, run);
                }
                LiveSummaryBody.Inlines.Remove(link);
            }
            keywordRenderKey = null;
        }

        /// <summary>
        /// Wraps keywords in the live summary in clickable links. A keyword qualifies when the
        /// session can still locate its source and its text occurs in the displayed summary; only
        /// its first occurrence is linked. The links are rebuilt only when the text or the set of
        /// keywords changes, and keyboard focus on a keyword link is carried over to the new link.
        /// </summary>
        private void ApplyLiveKeywordLinks()
        {
            RefreshKeywordSourceHighlight();
            var displayedText = summaryTarget ?? string.Empty;
            var keywords = session.LiveKeywords.Where(keyword =>
                session.TryLocateKeyword(keyword, out _, out _) && displayedText.Contains(keyword.Text, StringComparison.Ordinal))
                .ToArray();
            // NUL-separated key, for example the text "abc" with keywords k1 and k2 gives
            // "abc\0k1\0k2", where k1 and k2 stand for each keyword's ToString(). Calls from the
            // timer and from property changes with the same key return at once, which keeps link
            // focus and hover state intact.
            var renderKey = displayedText + "\0" + string.Join("\0", keywords.Select(keyword => keyword.ToString()));
            if (renderKey == keywordRenderKey) return;
            // Read before unwrapping, because removing the old Hyperlink also removes keyboard
            // focus from it.
            var focusedKeyword = (Keyboard.FocusedElement as Hyperlink)?.Tag as LiveSummaryKeyword;
            UnwrapLiveKeywordLinks();
            keywordRenderKey = renderKey;
            // The Run list is captured once. Runs moved into a link stay in this array, so the
            // offsets for later keywords are still counted over the whole text.
            var runs = LiveSummaryRuns().ToArray();
            foreach (var keyword in keywords)
            {
                // The loop below collects the Runs lying entirely inside [start, end). For the
                // text "abcdef" in Runs "ab","cd","ef" and the keyword "cd" (start 2, end 4), the
                // offsets are 0, 2 and 4, and only "cd" qualifies because 2 >= 2 and 2 + 2 <= 4.
                var start = displayedText.IndexOf(keyword.Text, StringComparison.Ordinal);
                var end = start + keyword.Text.Length;
                var offset = 0;
                var keywordRuns = new List<Run>();
                foreach (var run in runs)
                {
                    if (offset >= start && offset + run.Text.Length <= end) keywordRuns.Add(run);
                    offset += run.Text.Length;
                }
                // 読み上げ中などで一部のRunのみ再構築された場合に、テキスト定義と無関係なRunをリンク化しない。
                if (string.Concat(keywordRuns.Select(run => run.Text)) != keyword.Text
                    || keywordRuns.Any(run => !LiveSummaryBody.Inlines.Contains(run))
                    || !session.TryLocateKeyword(keyword, out var target, out _))
                {
                    continue;
                }
                var hyperlink = new Hyperlink
                {
                    Tag = keyword,
                    Cursor = Cursors.Hand,
                    Focusable = true,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x6F, 0x54, 0x15)),
                    Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xC2)),
                    FontWeight = FontWeights.SemiBold,
                    TextDecorations = TextDecorations.Underline,
                    ToolTip = $"発言 #{target.Number} に移動"
                };
                AutomationProperties.SetName(hyperlink, $"{keyword.Text}：発言 #{target.Number} に移動");
                // On a failed jump the links are rebuilt before the error is set. This clears the
                // pressed look, and a keyword whose source has gone no longer passes the filter at
                // the top of this method.
                hyperlink.Click += (_, _) =>
                {
                    if (!NavigateToSummaryKeyword(keyword))
                    {
                        // クリックによる押下表示を解除し、非同期ロード中でも実際の状態へ戻す。
                        ApplyLiveKeywordLinks();
                        session.Error = "元発言が変更または削除されたため、該当箇所に移動できません。";
                    }
                };
                // The link is placed where the first matched Run was, and then each Run is moved
                // into it in order. Its old background is saved first and replaced with the link's
                // own background.
                LiveSummaryBody.Inlines.InsertBefore(keywordRuns[0], hyperlink);
                foreach (var run in keywordRuns)
                {
                    keywordRunBackgrounds[run] = run.Background;
                    run.Background = hyperlink.Background;
                    LiveSummaryBody.Inlines.Remove(run);
                    hyperlink.Inlines.Add(run);
                }
                if (focusedKeyword == keyword) hyperlink.Focus();
            }
        }

        /// <summary>
        /// 要約キーワードに該当する発言を探し、編集の開始点へスクロールします。
        /// 元発言が削除または変更されている場合は false を返します。
        /// </summary>
        internal bool NavigateToSummaryKeyword(LiveSummaryKeyword keyword)
        {
            // Before moving to the row, the method cancels any queued auto-scroll and pauses
            // following, so the view is not pulled back to the bottom. It then resets the filter
            // and clears the search box when either would hide the target row, because
            // FocusUtteranceEditor needs the row to be in rowsView.
            if (closed || !session.TryLocateKeyword(keyword, out var target, out var start)) return false;
            CancelQueuedFollow();
            PauseFollowLatest();
            if (!FilterAllItem.IsChecked) SetFilter(FilterAllItem);
            if (!MatchesSearch(target)) UtteranceSearch.Clear();
            FocusUtteranceEditor(target);
            // Succeeds only if the row's container was created. In that case the keyword's
            // characters are selected in the editor, the line containing them is scrolled into
            // view, and the row is marked for 3 seconds.
            if (RowsList.ItemContainerGenerator.ContainerFromItem(target) is ListBoxItem row
                && row.GetChildOfType<TextBox>() is { } editor)
            {
                ClearKeywordSourceHighlight();
                keywordSourceRow = target;
                keywordSourceRevision = target.Revision;
                keywordSourceHighlightUntil = DateTime.UtcNow.AddSeconds(3);
                target.IsKeywordNavigationTarget = true;
                editor.Select(start, keyword.Text.Length);
                var line = editor.GetLineIndexFromCharacterIndex(start);
                if (line >= 0) editor.ScrollToLine(line);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Range option's Checked event fires while the XAML is still loading, before
        /// LiveSummaryOption exists. The null check ignores that early event.
        /// </summary>
        private void SummaryMode_Changed(object sender, RoutedEventArgs e)
        {
            if (session is null || LiveSummaryOption is null) return;
            session.IsLiveMode = LiveSummaryOption.IsChecked == true;
            SyncLiveSummaryView();
        }

        /// <summary>
        /// Starting asks for a summary update at once instead of waiting for the next 150 ms timer
        /// tick.
        /// </summary>
        private async void ToggleLiveSummary_Click(object sender, RoutedEventArgs e)
        {
            if (session.IsLiveRunning)
            {
                session.StopLiveSummary();
            }
            else
            {
                session.StartLiveSummary();
                await session.UpdateLiveSummaryAsync(DateTime.UtcNow);
            }
        }

        private void CopyLiveSummary_Click(object sender, RoutedEventArgs e)
        {
            if (!session.CanCopyLiveSummary) return;
            // Clipboard.SetText throws ExternalException when the clipboard is held by another
            // process. The failure is shown through session.Error, which Session_PropertyChanged
            // turns into a toast notice.
            try { Clipboard.SetText(session.LiveDisplayText); }
            catch (ExternalException) { session.Error = "コピーできませんでした。再度操作してください。"; }
        }

        private void FinishAndDisplayLiveSummary_Click(object sender, RoutedEventArgs e)
        {
            if (!session.CanFinishLiveSummary) return;
            // Live summarising is stopped before the summary is displayed, so the text that is
            // shown is not replaced by one more update.
            session.StopLiveSummary();
            session.DisplaySummary();
        }

        /// <summary>
        /// Shows the controls of either the range mode or the live mode and refreshes the live
        /// preview. In range mode, or while the window is hidden, it clears highlights and links
        /// and sets summaryTarget to null. Because null never equals the session text, the next
        /// call in live mode redraws the whole summary.
        /// </summary>
        private void SyncLiveSummaryView()
        {
            if (LiveSummaryToolbar is null || session is null) return;
            var live = session.IsLiveMode;
            RangeSummaryToolbar.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
            LiveSummaryToolbar.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
            LiveSummaryStatus.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
            CurrentSummaryHeading.Visibility = !live && session.HasCurrentSummary ? Visibility.Visible : Visibility.Collapsed;
            LiveSummaryPreview.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
            SummaryText.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
            // The prompt editor and the history list stay disabled while live summarising runs.
            // History also needs a current summary before it can be used.
            EditSummaryPromptButton.IsEnabled = !session.IsLiveRunning;
            HistoryList.IsEnabled = HistoryPicker.IsEnabled = !session.IsLiveRunning && session.HasCurrentSummary;
            LiveSummaryDot.Fill = session.IsLiveRunning ? new SolidColorBrush(Color.FromRgb(0x2D, 0x95, 0x7C)) : Brushes.Gray;
            if (!live || !IsVisible)
            {
                ClearLiveSummaryHighlights();
                summaryTarget = null;
                return;
            }
            // Redraws only when the text has changed. New text is animated only while live
            // summarising runs and the system has client-area animation turned on.
            if (summaryTarget != session.LiveDisplayText)
                ApplyLiveSummaryText(session.LiveDisplayText, session.IsLiveRunning && SystemParameters.ClientAreaAnimation);
            ApplyLiveKeywordLinks();
            LiveSummaryPlaceholder.Visibility = session.LiveDisplayText.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Updates the live preview to the given text while keeping unchanged Runs in place. The
        /// following steps, in order, are: note whether the view was scrolled to the bottom, remove
        /// the keyword links, diff the old Run texts against the new text, delete the Runs that
        /// were dropped, and insert a new Run for each new token. Keyword links are then applied
        /// again.
        /// </summary>
        internal void ApplyLiveSummaryText(string text, bool animate)
        {
            summaryTarget = text;
            // Counts as following when the offset is within 8 px of the bottom. This is measured
            // before the text changes, so a reader who scrolled up is not pulled down.
            var follow = LiveSummaryScroll.VerticalOffset >= LiveSummaryScroll.ScrollableHeight - 8;
            // Unwrapping first ensures that every Run is a top-level inline, so the OfType<Run>()
            // below sees the whole text and the diff indexes match.
            UnwrapLiveKeywordLinks();
            var runs = LiveSummaryBody.Inlines.OfType<Run>().ToArray();
            var oldText = string.Concat(runs.Select(run => run.Text));
            var sequence = LiveSummaryTextDiff.Align(oldText, text);
            // Each element of the aligned sequence either keeps old Run PreviousIndex or carries
            // new Text (PreviousIndex below zero). Old Runs whose index is not kept are removed
            // after their highlight animation is stopped.
            var kept = sequence.Where(item => item.PreviousIndex >= 0).Select(item => item.PreviousIndex).ToHashSet();
            for (int i = 0; i < runs.Length; i++)
            {
                if (!kept.Contains(i))
                {
                    ClearLiveHighlight(runs[i]);
                    LiveSummaryBody.Inlines.Remove(runs[i]);
                }
            }
            // Each new Run is inserted after the last Run placed, whether kept or new. With no Run
            // placed yet it goes before the first inline, or it is appended when the body is
            // empty. For example, the sequence [keep 0, new "X", keep 1] over Runs "A","B" gives
            // A, X, B.
            Run previous = null;
            foreach (var element in sequence)
            {
                if (element.PreviousIndex >= 0)
                {
                    previous = runs[element.PreviousIndex];
                    continue;
                }
                // 1文字ずつのトークンでも、1トークンにつき新規ランは常に1つに限定する。
                var run = CreateLiveRun(element.Text, animate);
                if (previous is not null) LiveSummaryBody.Inlines.InsertAfter(previous, run);
                else if (LiveSummaryBody.Inlines.FirstInline is { } first) LiveSummaryBody.Inlines.InsertBefore(first, run);
                else LiveSummaryBody.Inlines.Add(run);
                previous = run;
            }
            ApplyLiveKeywordLinks();
            if (follow) LiveSummaryScroll.ScrollToEnd();
        }

        /// <summary>
        /// With highlight on, the Run gets its own unfrozen brush. The brush fades from the
        /// highlight colour to transparent over 800 ms, starting after 350 ms.
        /// </summary>
        private static Run CreateLiveRun(string text, bool highlight)
        {
            var run = new Run(text);
            if (highlight)
            {
                var brush = new SolidColorBrush(Color.FromRgb(0xD2, 0xF0, 0xE5));
                run.Background = brush;
                var animation = new ColorAnimation(Color.FromRgb(0xD2, 0xF0, 0xE5), Colors.Transparent,
                    TimeSpan.FromMilliseconds(800)) { BeginTime = TimeSpan.FromMilliseconds(350), FillBehavior = FillBehavior.Stop };
                // FillBehavior.Stop would let the colour jump back to the highlight when the
                // animation ends. Setting the base colour to transparent and removing the
                // animation leaves the Run clear.
                animation.Completed += (_, _) =>
                {
                    brush.Color = Colors.Transparent;
                    brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
                };
                brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }
            return run;
        }

        /// <summary>
        /// Stops any fade on the Run and makes its background transparent. Frozen brushes cannot be
        /// changed and are skipped, as is any background that is not a solid colour brush.
        /// </summary>
        private static void ClearLiveHighlight(Run run)
        {
            if (run.Background is SolidColorBrush { IsFrozen: false } brush)
            {
                brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
                brush.Color = Colors.Transparent;
            }
        }

        /// <summary>
        /// Unwrapping runs first, so the Runs get their saved backgrounds back before being
        /// cleared. Otherwise the shared brush of a keyword link would be what turns transparent.
        /// </summary>
        private void ClearLiveSummaryHighlights()
        {
            ClearKeywordSourceHighlight();
            UnwrapLiveKeywordLinks();
            foreach (var run in LiveSummaryRuns()) ClearLiveHighlight(run);
        }

        /// <summary>
        /// Hiding the window always stops live summarising. The view is then resynchronised, which
        /// clears the preview state while the window is invisible.
        /// </summary>
        private void LiveSummaryVisibility_Changed(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (session is null) return;
            if (!IsVisible) session.StopLiveSummary();
            SyncLiveSummaryView();
        }

        /// <summary>
        /// Reloads the draft text after the session's script presentation changes. The reload is
        /// skipped during an operation, during a drag, or while the draft has unsaved text, because
        /// each of these would lose or overwrite work in progress.
        /// </summary>
        private void ScriptDocumentPresentationChanged()
        {
            if (!closed && !scriptRegistrationBusy && scriptDragSnapshot is null && !ScriptDraftDirty)
                ReloadScriptDraft();
        }

        /// <summary>
        /// Document edits need an open window, an active session, preparation mode, no operation
        /// running, a backend, and the session's permission to replace the script.
        /// </summary>
        private bool CanEditScriptDocument()
            => !closed && session.IsActive && session.IsScriptPreparationMode && !scriptRegistrationBusy
               && scriptRegistration is not null && session.CanReplaceScript;

        /// <summary>
        /// Like CanEditScriptDocument, but it also refuses while the registration text box has
        /// unsaved text, and it tells the user why. Line-level edits would otherwise reload the
        /// draft and throw that text away.
        /// </summary>
        private bool ScriptDocumentReady()
        {
            if (!CanEditScriptDocument()) return false;
            if (!ScriptDraftDirty) return true;
            ShowScriptNotice("登録欄の未保存の文章を保存するか、「元に戻す」を選んでから操作してください。");
            return false;
        }

        /// <summary>
        /// Runs one document change under the busy flag, with the controls disabled. If the change
        /// applies, the draft is reloaded and the status shows the success message. If it reports false or throws,
        /// a notice is shown and the user's input is kept. Cancellation, which happens when the
        /// window's lifetime token is cancelled on close, returns false without a notice. The busy
        /// flag is always reset.
        /// </summary>
        private async Task<bool> RunScriptDocumentOperationAsync(
            Func<Task<bool>> operation, string success)
        {
            if (!CanEditScriptDocument()) return false;
            scriptRegistrationBusy = true;
            UpdateScriptRegistrationState();
            try
            {
                var applied = await operation();
                // The window or session may have ended during the await. Returning false here
                // keeps the method from touching controls that are being torn down.
                if (closed || !session.IsActive) return false;
                if (!applied)
                {
                    ShowScriptNotice(
                        "変更を反映できませんでした。送出の反映待ち、または台本の変更を確認してください。入力内容は保持しています。");
                    return false;
                }
                ReloadScriptDraft();
                ScriptEditStatus.Text = success;
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception exception)
            {
                ClsLog.Error(exception);
                if (!closed)
                    ShowScriptNotice("操作を完了できませんでした。現在の台本と入力内容を保持しています。");
                return false;
            }
            finally
            {
                scriptRegistrationBusy = false;
                if (!closed) UpdateScriptRegistrationState();
            }
        }

        /// <summary>
        /// Saves a body editor's text. While a save is in progress the caller gets that save's
        /// task, and the editor passed in is not recorded. Otherwise the editor is recorded as
        /// uncommitted, and the record is cleared only if the save succeeds and no other editor has
        /// replaced it in the meantime.
        /// </summary>
        internal Task<bool> SaveScriptBodyAsync(TextBox editor)
        {
            if (scriptBodySaving is not null && !scriptBodySaving.IsCompleted) return scriptBodySaving;
            scriptUncommittedBody = editor;
            return scriptBodySaving = SaveAndReleaseAsync();

            async Task<bool> SaveAndReleaseAsync()
            {
                var saved = await SaveScriptBodyCoreAsync(editor);
                if (saved && ReferenceEquals(scriptUncommittedBody, editor)) scriptUncommittedBody = null;
                return saved;
            }
        }

        /// <summary>
        /// Makes sure no body edit is left unsaved before a document-wide action. It waits for the
        /// save in progress, then saves any recorded uncommitted editor, then saves the focused
        /// body editor. Returns false as soon as one of these fails, and true when there is nothing
        /// to save.
        /// </summary>
        private async Task<bool> FlushScriptBodyAsync()
        {
            if (scriptBodySaving is not null && !scriptBodySaving.IsCompleted && !await scriptBodySaving)
                return false;
            if (scriptUncommittedBody is not null) return await SaveScriptBodyAsync(scriptUncommittedBody);
            var focused = Keyboard.FocusedElement as TextBox;
            // True when the focused element is not a body editor. Otherwise the result is the
            // outcome of saving that editor.
            return focused?.Name != "ScriptLineBodyText" || await SaveScriptBodyAsync(focused);
        }

        /// <summary>
        /// An editor without a script line, or with unchanged text, counts as saved. Blank text is
        /// rejected with a message. The line is found by Id in a fresh state copy, so a reorder
        /// since the editor opened does not make it write to the wrong position.
        /// </summary>
        private async Task<bool> SaveScriptBodyCoreAsync(TextBox editor)
        {
            if (editor?.DataContext is not SubtitleScriptLine line ||
                editor.Text == line.Text) return true;
            if (!ScriptDocumentReady()) return false;
            if (string.IsNullOrWhiteSpace(editor.Text))
            {
                ScriptEditStatus.Text = "セリフを入力してください。";
                return false;
            }
            var state = scriptRegistration.GetState();
            var index = state?.LineIds.IndexOf(line.Id) ?? -1;
            if (index < 0) return false;
            state.ScriptLines[index] = editor.Text;
            // Guarded because SearchableMask may be shorter than the list of lines. In that case
            // only the text is changed.
            if (index < state.SearchableMask.Count) state.SearchableMask[index] = true;
            return await RunScriptDocumentOperationAsync(() => scriptRegistration.SaveStateAsync(state),
                "セリフを保存しました。色・話者名・翻訳は保持しています。");
        }

        /// <summary>
        /// Starts a body save without waiting and always returns false.
        /// CommitFocusedScriptLineEditor passes that result on, so the action that asked for the
        /// commit (such as switching to performance) stops, and the user tries again once the save
        /// has finished.
        /// </summary>
        private bool StartScriptBodySave(TextBox editor)
        {
            _ = SaveScriptBodyAsync(editor);
            return false;
        }

        /// <summary>
        /// Records the editor as uncommitted first, so that closing or another action can still
        /// find the edit. No save is started while a confirmation dialog is open, or when focus is
        /// moving to a button whose own handler flushes the body first; a second save from here
        /// would run into that one.
        /// </summary>
        private async void ScriptBody_LostFocus(object sender,
            KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox editor ||
                editor.DataContext is not SubtitleScriptLine line ||
                editor.Text == line.Text) return;
            scriptUncommittedBody = editor;
            if (scriptConfirmationOpen) return;
            var newFocus = e.NewFocus as FrameworkElement;
            if (newFocus is not null && newFocus.Name is
                "AddScriptItemButton" or "ExportScriptStateButton"
                or "ImportScriptStateButton" or "ScriptPerformanceOption"
                or "ScriptImportAvatarButton" or "ScriptSpeakerAssignmentsButton")
                return;
            // Yielding at Background priority lets the click that moved focus be handled first.
            // That handler may already have saved this editor and cleared the record, in which
            // case the ReferenceEquals check stops a second save.
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (!closed && ReferenceEquals(scriptUncommittedBody, editor))
                await SaveScriptBodyAsync(editor);
        }

        private async void ScriptBody_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl+Enter saves. A plain Enter stays ordinary text box input.
            if (e.Key != Key.Enter || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            e.Handled = true;
            await SaveScriptBodyAsync(sender as TextBox);
        }

        /// <summary>
        /// Appends a line with default text, a new GUID Id and default speaker settings, then
        /// selects the new line. The body text is flushed and the draft must be clean first. The
        /// cap is 5,000 lines, so a state that already has 5,000 lines or more is refused.
        /// </summary>
        internal async Task<bool> AddScriptItemAsync()
        {
            if (!await FlushScriptBodyAsync()) return false;
            if (!ScriptDocumentReady()) return false;
            var state = scriptRegistration.GetState();
            if (state is null || state.ScriptLines.Count >= 5000)
            {
                ScriptEditStatus.Text = "セリフは5,000件まで追加できます。";
                return false;
            }
            var value = Guid.NewGuid().ToString("N");
            // Each per-line list in the state gets exactly one entry, so that index i refers to
            // the same line in all of them. Leaving one of them out would shift colours, speakers
            // or translations onto other lines.
            state.ScriptLines.Add("新しいセリフ");
            state.LineIds.Add(value);
            state.LineColors.Add(null);
            state.LineSpeakers.Add("");
            state.LineTranslations.Add("");
            state.LineSpeakerIcons.Add("Account");
            state.LineSpeakerDisplayModes.Add("Name");
            state.LineAvatarIds.Add("");
            state.SearchableMask.Add(true);
            var added = await RunScriptDocumentOperationAsync(() => scriptRegistration.SaveStateAsync(state),
                "セリフを追加しました。本文を編集してください。");
            if (added)
            {
                // The new line is found again by its generated Id, because the save replaced the
                // session's line objects. UpdateLayout creates its list container so that the
                // selection can be seen at once.
                session.SelectedScriptLine = session.ScriptLines.FirstOrDefault(line => line.Id == value);
                ScriptList.UpdateLayout();
            }
            return added;
        }

        private async void AddScriptItem_Click(object sender, RoutedEventArgs e)
        {
            await AddScriptItemAsync();
        }

        /// <summary>
        /// Moves a line to an absolute target index within the current count. Out-of-range or
        /// unknown ids return false, and moving a line onto its own index returns true without
        /// saving. After the save the moved line is selected again by Id.
        /// </summary>
        internal async Task<bool> MoveScriptLineAsync(string id, int targetIndex)
        {
            if (!await FlushScriptBodyAsync()) return false;
            if (!ScriptDocumentReady()) return false;
            var state = scriptRegistration.GetState();
            var index = state?.LineIds.IndexOf(id) ?? -1;
            if (index < 0 || targetIndex < 0 || targetIndex >= state.ScriptLines.Count) return false;
            if (index == targetIndex) return true;
            state = ScriptDocumentState.Reorder(state, index, targetIndex);
            var moved = await RunScriptDocumentOperationAsync(() => scriptRegistration.SaveStateAsync(state),
                string.Empty);
            if (moved) session.SelectedScriptLine = session.ScriptLines.FirstOrDefault(line => line.Id == id);
            return moved;
        }

        /// <summary>
        /// Starts a drag-reorder preview. The session must agree to enter preview mode, and no
        /// other drag may be running. A body editor with unsaved changes also refuses the drag, as
        /// the comment in the method explains. The state, the selection, the dragged Id and the
        /// document version are kept so that EndScriptDragAsync can commit or undo.
        /// </summary>
        internal bool BeginScriptDrag(string id)
        {
            if (!ScriptDocumentReady() || scriptDragSnapshot is not null) return false;
            // 既存本文行の編集中は、並び順プレビューで表示文を差し替えない。
            if (scriptUncommittedBody?.DataContext is SubtitleScriptLine current
                && scriptUncommittedBody.Text != current.Text) return false;
            var state = scriptRegistration.GetState();
            if (state is null || !state.LineIds.Contains(id) || !session.BeginScriptOrderPreview()) return false;
            scriptDragSnapshot = state;
            scriptDragSelection = session.SelectedScriptLine?.Id;
            scriptDraggedId = id;
            scriptDragVersion = session.ScriptDocumentVersion;
            scriptDropAccepted = false;
            ScriptEditStatus.Text = string.Empty;
            return true;
        }

        /// <summary>
        /// Moves the dragged line to the target in the session preview only. Nothing is saved here.
        /// Returns false if the drag is stale or the session refuses the move. A target equal to
        /// the line's current index counts as success, which avoids relayouts on every DragOver
        /// event.
        /// </summary>
        internal bool PreviewScriptDrag(int target)
        {
            if (scriptDragSnapshot is null || closed || !session.IsActive
                || session.ScriptDocumentVersion != scriptDragVersion) return false;
            if (session.ScriptLines.FirstOrDefault(line => line.Id == scriptDraggedId)?.Index == target)
                return true;
            if (!session.MoveScriptOrderPreview(scriptDraggedId, target)) return false;
            session.SelectedScriptLine = session.ScriptLines.FirstOrDefault(line => line.Id == scriptDraggedId);
            ScriptList.UpdateLayout();
            return true;
        }

        /// <summary>
        /// Ends a drag. If the drag was accepted and the previewed order differs from the snapshot,
        /// the previewed order is saved. Every other outcome restores the snapshot order and
        /// selection: a refused drag, a stale version, a failed save, or an exception.
        /// </summary>
        internal async Task<bool> EndScriptDragAsync(bool accepted)
        {
            var snapshot = scriptDragSnapshot;
            if (snapshot is null) return false;
            bool committed = false;
            try
            {
                if (closed || !session.IsActive || session.ScriptDocumentVersion != scriptDragVersion)
                    return false;
                var preview = session.ScriptLines.Select(line => line.Id).ToArray();
                if (!accepted) return false;
                // An unchanged order needs no save and is treated as committed, so the finally
                // block ends the preview without restoring anything.
                if (preview.SequenceEqual(snapshot.LineIds)) { committed = true; return true; }
                var state = ScriptDocumentState.OrderByIds(snapshot, preview);
                committed = await RunScriptDocumentOperationAsync(() => scriptRegistration.SaveStateAsync(state),
                    string.Empty);
                return committed;
            }
            finally
            {
                // The rollback moves the dragged line back to its snapshot index and ends the
                // preview with the snapshot ids, then restores the earlier selection. Both drag
                // fields are always cleared, and the draft is reloaded afterwards.
                if (!committed && session.IsActive && session.IsScriptOrderPreview)
                {
                    session.MoveScriptOrderPreview(scriptDraggedId, snapshot.LineIds.IndexOf(scriptDraggedId));
                    session.EndScriptOrderPreview(snapshot.LineIds);
                    session.SelectedScriptLine = session.ScriptLines.FirstOrDefault(line => line.Id == scriptDragSelection);
                }
                else session.EndScriptOrderPreview(null);
                scriptDragSnapshot = null;
                scriptDraggedId = null;
                if (!closed && session.IsActive) ReloadScriptDraft();
            }
        }

        private void ScriptDrag_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only arms a drag while document editing is allowed. The mouse is captured so that
            // the following moves still reach this grip after the pointer leaves it.
            scriptDragLine = CanEditScriptDocument() && (sender as FrameworkElement)?.DataContext is SubtitleScriptLine line
                ? line.Id : null;
            scriptDragOrigin = e.GetPosition(ScriptList);
            if (scriptDragLine is not null) (sender as UIElement)?.CaptureMouse();
        }

        private void ScriptDrag_MouseUp(object sender, MouseButtonEventArgs e)
        {
            scriptDragLine = null;
            (sender as UIElement)?.ReleaseMouseCapture();
        }

        /// <summary>
        /// A drag starts only after the pointer has moved past the system minimum drag distance on
        /// both axes. The armed Id and mouse capture are released first, because DoDragDrop runs
        /// its own modal loop.
        /// </summary>
        private async void ScriptDrag_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { scriptDragLine = null; return; }
            if (scriptDragLine is null || !CanEditScriptDocument()) return;
            var position = e.GetPosition(ScriptList);
            if (Math.Abs(position.X - scriptDragOrigin.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - scriptDragOrigin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var draggedId = scriptDragLine;
            scriptDragLine = null;
            (sender as UIElement)?.ReleaseMouseCapture();
            if (!BeginScriptDrag(draggedId)) return;
            bool accepted = false;
            try
            {
                try
                {
                    var payload = new ScriptDragPayload(scriptDragWindow, draggedId);
                    var data = new DataObject(typeof(ScriptDragPayload), payload);
                    // 明示的なMove操作のみを確定対象にし、Esc・OS中止・不正ドロップ・ウィンドウ寿命終了は常に復元する。
                    accepted = DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move) == DragDropEffects.Move
                        && scriptDropAccepted;
                }
                catch (Exception exception)
                {
                    ClsLog.Error(exception);
                    if (!closed) ShowScriptNotice("並び替えを完了できませんでした。元の順番に戻します。");
                }
            }
            finally
            {
                await EndScriptDragAsync(accepted);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Accepts only this window's payload for the line being dragged right now. It turns the
        /// pointer position into a target index. The insertion point is just before the item under
        /// the pointer, just after it if the pointer is in the item's lower half, or at the end
        /// when no item is under the pointer.
        /// </summary>
        private bool TryGetScriptDrop(DragEventArgs e, out ScriptDragPayload payload, out int target)
        {
            payload = e.Data.GetDataPresent(typeof(ScriptDragPayload)) ? e.Data.GetData(typeof(ScriptDragPayload)) as ScriptDragPayload : null;
            target = -1;
            if (!CanEditScriptDocument() || scriptDragSnapshot is null || payload?.Window != scriptDragWindow
                || payload.LineId != scriptDraggedId) return false;
            var draggedId = payload.LineId;
            var sourceIndex = session.ScriptLines.ToList().FindIndex(line => line.Id == draggedId);
            if (sourceIndex < 0) return false;
            var item = ItemsControl.ContainerFromElement(ScriptList, e.OriginalSource as DependencyObject) as ListBoxItem;
            var line = item?.DataContext as SubtitleScriptLine;
            var insertion = line is null ? session.ScriptLines.Count : line.Index + (e.GetPosition(item).Y > item.ActualHeight / 2 ? 1 : 0);
            // When the source is above the insertion point, the target drops by one because
            // removing the line shifts later lines up. With five lines, dragging index 1 into the
            // lower half of index 3 gives insertion 4 and target 3. Dropping on empty space gives
            // insertion 5, target 4, clamped to the range 0 to 4.
            target = Math.Clamp(insertion - (sourceIndex < insertion ? 1 : 0), 0, session.ScriptLines.Count - 1);
            return true;
        }

        /// <summary>
        /// Shows Move only for valid targets that the preview accepted. Within 30 px of the top or
        /// bottom edge the list scrolls by 24 px, at most once every 100 ms, so that lines off
        /// screen can be reached.
        /// </summary>
        private void ScriptList_DragOver(object sender, DragEventArgs e)
        {
            var valid = TryGetScriptDrop(e, out var _, out var target);
            e.Effects = valid ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            if (valid)
            {
                if (!PreviewScriptDrag(target)) { e.Effects = DragDropEffects.None; return; }
                var position = e.GetPosition(ScriptList);
                if (Environment.TickCount64 - scriptDragScrollAt <= 100) return;
                if (FindScriptScroll(ScriptList) is { } scroll)
                {
                    if (position.Y < 30)
                        scroll.ScrollToVerticalOffset(scroll.VerticalOffset - 24);
                    else if (position.Y > ScriptList.ActualHeight - 30)
                        scroll.ScrollToVerticalOffset(scroll.VerticalOffset + 24);
                    scriptDragScrollAt = Environment.TickCount64;
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer in the list template, or null
        /// when the template has none.
        /// </summary>
        private static ScrollViewer FindScriptScroll(DependencyObject parent)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer scroll) return scroll;
                if (FindScriptScroll(child) is { } nested) return nested;
            }
            return null;
        }

        /// <summary>
        /// Runs the same validation and preview as DragOver, and records the outcome for
        /// ScriptDrag_MouseMove to check after DoDragDrop returns.
        /// </summary>
        private void ScriptList_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            scriptDropAccepted = TryGetScriptDrop(e, out var _, out var target) && PreviewScriptDrag(target);
            e.Effects = scriptDropAccepted ? DragDropEffects.Move : DragDropEffects.None;
        }

        /// <summary>
        /// Loads the image file on a worker thread, cancelled when the window closes. It then
        /// checks that the document has not changed and adds the asset only if no asset with the
        /// same Id is stored. Finally it points the line at that asset Id, so that loading the same
        /// image twice stores it once.
        /// </summary>
        internal async Task<bool> ImportScriptAvatarAsync(string path, string lineId)
        {
            if (!await FlushScriptBodyAsync() || !ScriptDocumentReady()) return false;
            var version = session.ScriptDocumentVersion;
            return await RunScriptDocumentOperationAsync(async () =>
            {
                var asset = await Task.Run(() => ScriptAvatarImageLoader.LoadFile(path), scriptRegistrationLifetime.Token);
                if (closed || !session.IsActive || session.ScriptDocumentVersion != version) return false;
                var state = scriptRegistration.GetState();
                var index = state?.LineIds.IndexOf(lineId) ?? -1;
                if (index < 0) return false;
                if (!state.AvatarAssets.Any(item => item.Id == asset.Id)) state.AvatarAssets.Add(asset);
                state.LineAvatarIds[index] = asset.Id;
                return await scriptRegistration.SaveStateAsync(state);
            }, string.Empty);
        }

        private async void ScriptImportAvatar_Click(object sender, RoutedEventArgs e)
        {
            // The pending body edit is flushed and the draft must be clean before the file dialog
            // opens, so the import never starts from stale state.
            if (sender is not FrameworkElement { DataContext: SubtitleScriptLine line } ||
                !await FlushScriptBodyAsync() || !ScriptDocumentReady()) return;
            var dialog = new OpenFileDialog
            {
                Title = "ユーザーアイコンの画像を追加",
                Filter = "画像ファイル (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) == true) await ImportScriptAvatarAsync(dialog.FileName, line.Id);
        }

        /// <summary>
        /// The state is read before the operation starts. The matcher builds and writes the XML on
        /// a worker thread, and success reloads the draft through RunScriptDocumentOperationAsync
        /// like any other document operation.
        /// </summary>
        internal async Task<bool> ExportScriptStateAsync(string path)
        {
            if (!await FlushScriptBodyAsync() || !ScriptDocumentReady()) return false;
            var state = scriptRegistration.GetState();
            if (state is null) return false;
            return await RunScriptDocumentOperationAsync(async () =>
            {
                await Task.Run(() =>
                {
                    var matcher = new ScriptMatcher();
                    matcher.ApplyState(state);
                    matcher.SaveStateToXml(path);
                }, scriptRegistrationLifetime.Token);
                return true;
            }, "台本の状態を保存しました（本文・順番・色・話者名・翻訳・併記設定）。");
        }

        /// <summary>
        /// Files must carry line ids (allowScriptWithoutIds: false), which keeps the per-line
        /// attributes matched to the right lines. The loaded state is saved only if the document
        /// version has not changed while the file was being read.
        /// </summary>
        internal async Task<bool> ImportScriptStateAsync(string path)
        {
            if (!await FlushScriptBodyAsync() || !ScriptDocumentReady()) return false;
            var version = session.ScriptDocumentVersion;
            return await RunScriptDocumentOperationAsync(async () =>
            {
                var state = await Task.Run(() => ScriptMatcher.LoadStateFromXml(
                    path, allowScriptWithoutIds: false).ExportState(), scriptRegistrationLifetime.Token);
                if (closed || !session.IsActive || session.ScriptDocumentVersion != version) return false;
                return await scriptRegistration.SaveStateAsync(state);
            }, "台本の状態を読み込みました。");
        }

        private async void ExportScriptState_Click(object sender, RoutedEventArgs e)
        {
            // The same preconditions are checked before the dialog opens as in the export itself,
            // so a dialog is never shown for an action that would then be refused.
            if (!await FlushScriptBodyAsync() || !ScriptDocumentReady()) return;
            var dialog = new SaveFileDialog
            {
                Title = "台本の状態を保存",
                Filter = "台本ファイル (*.yyscript)|*.yyscript|XMLファイル (*.xml)|*.xml",
                DefaultExt = ".yyscript",
                FileName = "台本.yyscript",
                AddExtension = true
            };
            if (dialog.ShowDialog(this) == true) await ExportScriptStateAsync(dialog.FileName);
        }

        private async void ImportScriptState_Click(object sender, RoutedEventArgs e)
        {
            if (!await FlushScriptBodyAsync() || !ScriptDocumentReady()) return;
            var dialog = new OpenFileDialog
            {
                Title = "台本の状態を読込",
                Filter = "台本ファイル (*.yyscript;*.xml)|*.yyscript;*.xml",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) == true) await ImportScriptStateAsync(dialog.FileName);
        }

        /// <summary>
        /// Switches to script preparation. Clicks during an operation are ignored, and the radio
        /// button is re-synchronised from the binding when the state is next updated.
        /// </summary>
        private void ScriptPreparation_Click(object sender, RoutedEventArgs e)
        {
            if (closed || !session.IsActive || scriptRegistrationBusy) return;
            session.IsScriptPreparationMode = true;
            session.PublicationMode = SubtitlePublicationMode.Script;
            UpdateScriptRegistrationState();
            ScriptEditStatus.Text = string.Empty;
        }

        /// <summary>
        /// Switches to performance mode only after all edits have been saved, in this order: flush
        /// the body, commit the focused speaker or translation editor, then save a dirty
        /// registration draft. Any failure leaves preparation mode active, and the radios are
        /// resynchronised.
        /// </summary>
        private async void ScriptPerformance_Click(object sender, RoutedEventArgs e)
        {
            if (!await FlushScriptBodyAsync() || scriptRegistrationBusy)
            {
                UpdateScriptRegistrationState();
                return;
            }
            // ポインターによるタブ切替で、押下前にキャプチャされた編集値で台本を上書きしない。
            if (!CommitFocusedScriptLineEditor())
            {
                UpdateScriptRegistrationState();
                return;
            }
            if (ScriptDraftDirty && !await SaveScriptDraftAsync())
            {
                UpdateScriptRegistrationState();
                return;
            }
            if (closed || !session.IsActive) return;
            session.IsScriptPreparationMode = false;
            session.PublicationMode = SubtitlePublicationMode.Script;
            // If the selected line cannot be sent, the first sendable line is selected. A
            // speakable line is kept when mixer inputs are in use.
            if (session.SelectedScriptLine?.CanSend != true)
            {
                if (!session.UsesMixerScriptInputs || session.SelectedScriptLine?.IsSpeakable != true)
                    session.SelectedScriptLine = session.ScriptLines.FirstOrDefault(line => line.CanSend);
            }
            ScriptRegistrationPanel.Visibility = Visibility.Collapsed;
            ScriptEditStatus.Text = string.Empty;
            UpdateScriptRegistrationState();
            // Focus goes to the list so that Enter sends the selected line straight away through
            // SendScriptByKey.
            ScriptList.Focus();
        }

        /// <summary>
        /// Plain Enter sends the selected line in performance mode, but only when focus is on the
        /// script list or one of its items, so Enter typed in text boxes is unaffected. Key repeats
        /// are swallowed without sending, so holding Enter sends once.
        /// </summary>
        internal bool SendScriptByKey(Key key, bool repeat, ModifierKeys modifiers)
        {
            if (closed || !session.IsActive || !session.IsScriptMode ||
                session.IsScriptPreparationMode || scriptRegistrationBusy ||
                key != Key.Enter || modifiers != ModifierKeys.None ||
                !ScriptList.IsKeyboardFocusWithin || Keyboard.FocusedElement is not (ListBox or ListBoxItem))
                return false;
            if (!repeat) session.SendSelectedScript();
            return true;
        }

        private void ScriptWorkspace_KeyDown(object sender, KeyEventArgs e)
        {
            if (!SendScriptByKey(e.Key, e.IsRepeat, Keyboard.Modifiers)) return;
            e.Handled = true;
        }

        /// <summary>
        /// Compares the registration text box with the text last loaded or saved. Any difference
        /// counts, including whitespace.
        /// </summary>
        private bool ScriptDraftDirty => ScriptDraftText.Text != savedScriptDraft;

        /// <summary>
        /// Clears the inline status lines so that the message appears only once, as a toast, and
        /// only while the window and session are alive.
        /// </summary>
        private void ShowScriptNotice(string message)
        {
            ScriptEditStatus.Text = string.Empty;
            ScriptRegistrationError.Text = string.Empty;
            ScriptRegistrationStatus.Text = string.Empty;
            if (!closed && session.IsActive)
                AppSnackbarService.Show(message, this, Wpf.Ui.Controls.ControlAppearance.Light);
        }

        /// <summary>
        /// The draft is loaded before the handlers are hooked up, so the first ScriptLines change
        /// does not treat the initial text as an edit. DisposeScriptRegistration removes the same
        /// three handlers.
        /// </summary>
        private void InitializeScriptRegistration()
        {
            ReloadScriptDraft();
            session.ScriptLines.CollectionChanged += ScriptRegistrationLinesChanged;
            session.ScriptPresentationChanged += ScriptDocumentPresentationChanged;
            Closing += ScriptRegistrationClosing;
            UpdateScriptRegistrationState();
        }

        private void ScriptRegistrationLinesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // AI提案・読込完了など表示差し替え前に入力を破棄しない。
            if (!scriptRegistrationBusy && scriptDragSnapshot is null && !ScriptDraftDirty) ReloadScriptDraft();
        }

        /// <summary>
        /// Rebuilds the registration text as one line per script line, joined with the platform
        /// newline, and records it as the saved baseline. After this the draft is no longer dirty.
        /// </summary>
        private void ReloadScriptDraft()
        {
            savedScriptDraft = string.Join(Environment.NewLine,
                session.ScriptLines.Select(line => line.Text));
            syncingScriptDraft = true;
            try { ScriptDraftText.Text = savedScriptDraft; }
            finally { syncingScriptDraft = false; }
            UpdateScriptRegistrationState();
        }

        private void ShowScriptRegistration()
        {
            // Only available in preparation mode with a backend. Unsaved draft text is kept, and
            // clean text is refreshed from the session first.
            if (scriptRegistration is null || !session.IsScriptPreparationMode) return;
            if (!ScriptDraftDirty) ReloadScriptDraft();
            ScriptRegistrationPanel.Visibility = Visibility.Visible;
            UpdateScriptRegistrationState();
            ScriptDraftText.Focus();
        }

        private void HideScriptRegistration_Click(object sender, RoutedEventArgs e)
        {
            ScriptRegistrationPanel.Visibility = Visibility.Collapsed;
        }

        private void RevertScript_Click(object sender, RoutedEventArgs e)
        {
            ReloadScriptDraft();
            ScriptRegistrationStatus.Text = "保存済みの台本に戻しました。";
        }

        /// <summary>
        /// Ignores changes that ReloadScriptDraft writes itself. ScriptRegistrationStatus is null
        /// while InitializeComponent sets up the text box, so that case is ignored too.
        /// </summary>
        private void ScriptDraftText_Changed(object sender, TextChangedEventArgs e)
        {
            if (syncingScriptDraft || ScriptRegistrationStatus is null) return;
            ScriptRegistrationStatus.Text = ScriptDraftDirty ? "未保存の変更があります。" : string.Empty;
            ScriptRegistrationError.Text = string.Empty;
            UpdateScriptRegistrationState();
        }

        /// <summary>
        /// Recomputes which script buttons are enabled from the state: backend available, busy,
        /// CanReplaceScript, confirmation open, preparation mode and dirty draft. The null guard
        /// covers calls made before the named elements exist.
        /// </summary>
        private void UpdateScriptRegistrationState()
        {
            if (RegisterScriptButton is null || ScriptDraftText is null) return;
            var available = scriptRegistration is not null && session.IsActive;
            var interactable = available && !scriptRegistrationBusy && session.CanReplaceScript;
            var confirming = scriptConfirmationOpen;
            RegisterScriptButton.IsEnabled = available && !scriptRegistrationBusy;
            AddScriptItemButton.IsEnabled = interactable && session.IsScriptPreparationMode;
            ExportScriptStateButton.IsEnabled = available && !scriptRegistrationBusy;
            ImportScriptStateButton.IsEnabled = interactable && session.IsScriptPreparationMode;
            ScriptList.IsEnabled = session.IsActive && !scriptRegistrationBusy;
            ScriptEditPane.IsEnabled = session.IsActive && !scriptRegistrationBusy;
            ScriptPreparationOption.IsEnabled = !scriptRegistrationBusy;
            ScriptPerformanceOption.IsEnabled = !scriptRegistrationBusy;
            // Re-reads the bound IsChecked value, so a radio click that the session did not act on
            // still shows the real mode.
            ScriptPreparationOption.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
            ScriptPerformanceOption.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
            ScriptDraftText.IsEnabled = available && !scriptRegistrationBusy;
            ImportScriptButton.IsEnabled = available && !scriptRegistrationBusy && !confirming;
            RevertScriptButton.IsEnabled = available && !scriptRegistrationBusy && !confirming && ScriptDraftDirty;
            SaveScriptButton.IsEnabled = interactable && !confirming && ScriptDraftDirty;
            DeleteScriptButton.IsEnabled = interactable && !confirming;
        }

        /// <summary>
        /// Splits the draft into lines and drops only empty ones. Whitespace-only lines are kept.
        /// For example, "a\r\n\r\nb\n" gives ["a", "b"], and null gives an empty list.
        /// </summary>
        internal static IReadOnlyList<string> ParseScriptDraft(string text)
        {
            var lines = new List<string>();
            using var reader = new StringReader(text ?? string.Empty);
            while (reader.ReadLine() is { } line)
            {
                if (line.Length == 0) continue;
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Reads a text file into the registration box without saving it. The user saves it
        /// separately. The busy flag holds off reloads and other operations while the file is read.
        /// </summary>
        internal async Task ImportScriptFileAsync(string path)
        {
            if (closed || scriptRegistrationBusy || scriptRegistration is null) return;
            scriptRegistrationBusy = true;
            UpdateScriptRegistrationState();
            try
            {
                string text;
                try
                {
                    // Reads strict UTF-8 (invalid bytes throw). If decoding fails, the file is
                    // read again as Shift_JIS, after registering the code-pages provider that .NET
                    // needs for that encoding.
                    text = await File.ReadAllTextAsync(path, new UTF8Encoding(false, true),
                        scriptRegistrationLifetime.Token);
                }
                catch (DecoderFallbackException)
                {
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    text = await File.ReadAllTextAsync(path,
                        Encoding.GetEncoding("shift_jis"), scriptRegistrationLifetime.Token);
                }
                if (closed || !session.IsActive) return;
                ScriptDraftText.Text = text;
                ScriptRegistrationStatus.Text = "読み込みました。「台本を保存」で登録してください。";
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                ClsLog.Error(exception);
                if (!closed) ShowScriptNotice("ファイルを読み込めませんでした。入力中の文章は保持しています。");
            }
            finally
            {
                scriptRegistrationBusy = false;
                if (!closed) UpdateScriptRegistrationState();
            }
        }

        private async void ImportScript_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "台本ファイルを選択",
                Filter = "テキストファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog(this) == true) await ImportScriptFileAsync(dialog.FileName);
        }

        private async void SaveScript_Click(object sender, RoutedEventArgs e)
        {
            await SaveScriptDraftAsync();
        }

        /// <summary>
        /// Saves the non-empty lines of the draft as the whole script, replacing the old one. An
        /// empty draft is rejected and the user is pointed to Delete. After a successful save the
        /// draft is reloaded from the session; on any failure the text box is left unchanged.
        /// </summary>
        internal async Task<bool> SaveScriptDraftAsync()
        {
            if (closed || scriptRegistrationBusy || scriptRegistration is null ||
                !session.CanReplaceScript) return false;
            ScriptRegistrationError.Text = string.Empty;
            var lines = ParseScriptDraft(ScriptDraftText.Text);
            if (lines.Count == 0)
            {
                ScriptRegistrationStatus.Text = string.Empty;
                ScriptRegistrationError.Text = "台本を入力してください。削除する場合は「台本を削除」を選んでください。";
                return false;
            }
            scriptRegistrationBusy = true;
            UpdateScriptRegistrationState();
            ScriptRegistrationStatus.Text = "台本を保存しています…";
            try
            {
                var saved = await scriptRegistration.SaveAsync(lines);
                if (closed || !session.IsActive) return false;
                if (!saved)
                {
                    ShowScriptNotice("台本を保存できませんでした。送出の反映待ち、または会議の状態を確認してください。入力内容は保持しています。");
                    return false;
                }
                ReloadScriptDraft();
                ScriptRegistrationStatus.Text = "台本を保存しました。";
                return true;
            }
            catch (Exception exception)
            {
                ClsLog.Error(exception);
                if (!closed) ShowScriptNotice("台本を保存できませんでした。入力内容は保持しています。");
                return false;
            }
            finally
            {
                scriptRegistrationBusy = false;
                if (!closed) UpdateScriptRegistrationState();
            }
        }

        /// <summary>
        /// Deletes the registered script after an awaited confirmation. The conditions are checked
        /// again after the dialog, because the session may have ended or an operation may have
        /// started while it was open.
        /// </summary>
        private async void DeleteScript_Click(object sender, RoutedEventArgs e)
        {
            if (closed || scriptConfirmationOpen || scriptRegistrationBusy ||
                scriptRegistration is null || !session.CanReplaceScript) return;
            scriptConfirmationOpen = true;
            UpdateScriptRegistrationState();
            try
            {
                if (!await AppDialogService.ConfirmAsync(this,
                    "登録済みの台本と入力中の文章を削除しますか？", "削除する", Properties.Resources.Cancel))
                    return;
                if (closed || !session.IsActive || scriptRegistrationBusy || !session.CanReplaceScript) return;
                if (!scriptRegistration.Delete())
                {
                    ShowScriptNotice("台本を削除できませんでした。送出の状態を確認してください。");
                    return;
                }
                ReloadScriptDraft();
                ScriptRegistrationStatus.Text = "台本を削除しました。";
            }
            catch (Exception exception)
            {
                ClsLog.Error(exception);
                if (!closed) ShowScriptNotice("台本を削除できませんでした。");
            }
            finally
            {
                scriptConfirmationOpen = false;
                if (!closed) UpdateScriptRegistrationState();
            }
        }

        /// <summary>
        /// Intercepts closing while script work would be lost. Focused speaker and translation
        /// editors are saved synchronously, and closing is cancelled if they refuse. Closing is
        /// also cancelled while an operation or body save is running, with a notice, and when the
        /// draft or a body edit is unsaved, in which case a confirmation dialog is scheduled.
        /// </summary>
        private void ScriptRegistrationClosing(object sender, CancelEventArgs e)
        {
            if (discardScriptDraftOnClose || !session.IsActive || closed) return;
            if (FindFocusedScriptSpeaker() is { } speaker && !SaveScriptSpeaker(speaker)) { e.Cancel = true; return; }
            if (Keyboard.FocusedElement is TextBox t && t.Name == "ScriptLineTranslationText"
                && !SaveScriptTranslation(t)) { e.Cancel = true; return; }
            bool uncommitted = scriptUncommittedBody?.DataContext is SubtitleScriptLine line
                && scriptUncommittedBody.Text != line.Text;
            if (Keyboard.FocusedElement is TextBox editor && editor.Name == "ScriptLineBodyText"
                && editor.DataContext is SubtitleScriptLine focusedLine
                && editor.Text != focusedLine.Text)
            {
                scriptUncommittedBody = editor;
                uncommitted = true;
            }
            if (!scriptRegistrationBusy && !ScriptDraftDirty && !uncommitted
                && scriptBodySaving?.IsCompleted != false) return;
            e.Cancel = true;
            if (scriptConfirmationOpen) { return; }
            if (scriptRegistrationBusy || scriptBodySaving?.IsCompleted == false)
            {
                ShowScriptNotice("台本の処理が完了するまでお待ちください。");
                return;
            }
            scriptConfirmationOpen = true;
            // The dialog is started through the dispatcher after the Closing handler has returned,
            // because the handler cannot await. ConfirmScriptCloseAsync calls Close again if the
            // user chooses to close.
            Dispatcher.BeginInvoke(new Action(async () => await ConfirmScriptCloseAsync()));
        }

        /// <summary>
        /// Offers three choices: save and close, close without saving, or keep editing. Saving
        /// first flushes the body and then the draft, and any failure keeps the window open. Only
        /// the first two choices set discardScriptDraftOnClose and close the window.
        /// </summary>
        private async Task ConfirmScriptCloseAsync()
        {
            try
            {
                if (closed || !session.IsActive) return;
                var choice = await AppDialogService.ChooseAsync(this,
                    "台本に未保存の変更があります。保存して閉じますか？",
                    "保存して閉じる", "保存せず閉じる", "編集を続ける");
                if (closed || !session.IsActive) return;
                if (choice == Wpf.Ui.Controls.MessageBoxResult.Primary)
                {
                    if (!await FlushScriptBodyAsync()) return;
                    if (ScriptDraftDirty && !await SaveScriptDraftAsync()) return;
                }
                else if (choice != Wpf.Ui.Controls.MessageBoxResult.Secondary) return;
                discardScriptDraftOnClose = true;
                Close();
            }
            catch (Exception exception)
            {
                ClsLog.Error(exception);
                if (!closed) ShowScriptNotice("操作を完了できませんでした。入力内容は保持しています。");
            }
            finally
            {
                scriptConfirmationOpen = false;
                if (!closed) UpdateScriptRegistrationState();
            }
        }

        /// <summary>
        /// Cancels the lifetime token so that running file loads and worker tasks stop, then
        /// removes the registration handlers.
        /// </summary>
        private void DisposeScriptRegistration()
        {
            scriptRegistrationLifetime.Cancel();
            scriptRegistrationLifetime.Dispose();
            session.ScriptLines.CollectionChanged -= ScriptRegistrationLinesChanged;
            session.ScriptPresentationChanged -= ScriptDocumentPresentationChanged;
            Closing -= ScriptRegistrationClosing;
        }
        /// <summary>
        /// Pushes the session's selected line into the list and scrolls to it, with the echo
        /// suppressed by syncingScriptSelection.
        /// </summary>
        private void SyncScriptListSelection()
        {
            syncingScriptSelection = true;
            try
            {
                ScriptList.SelectedItem = session.SelectedScriptLine;
                if (session.SelectedScriptLine is not null)
                    ScriptList.ScrollIntoView(session.SelectedScriptLine);
            }
            finally { syncingScriptSelection = false; }
        }

        /// <summary>
        /// Handles only the user's selection changes on this list. Bubbled SelectionChanged events
        /// from combo boxes inside the items are ignored because OriginalSource is not the list.
        /// </summary>
        private async void ScriptList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (syncingScriptSelection || e.OriginalSource != ScriptList ||
                ScriptList.SelectedItem is not SubtitleScriptLine selected ||
                selected == session.SelectedScriptLine) return;
            // While a body edit is pending, the session selection stays where it is until the edit
            // has been flushed. Afterwards the chosen line is found again by Id, because the save
            // rebuilt the line objects.
            if (session.IsScriptPreparationMode &&
                (scriptUncommittedBody is not null ||
                 scriptBodySaving?.IsCompleted == false ||
                 Keyboard.FocusedElement is TextBox
                     { Name: "ScriptLineBodyText" }))
            {
                // 前の編集中の行の値を、別行へ選択変更した派生行へ取り込まない。
                SyncScriptListSelection();
                if (!await FlushScriptBodyAsync() || closed ||
                    !session.IsScriptPreparationMode) return;
                selected = session.ScriptLines.FirstOrDefault(line => line.Id == selected.Id);
                if (selected is null) return;
            }
            session.SelectedScriptLine = selected;
        }

        private void ScriptMixerSpeaker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ItemsSource 再構築や他フィールドからの SelectedItem 束縛同期でも発火するため、
            // 入力中のコンボボックス（キーボードまたはドロップダウン操作）の明示選択のみを保存対象にする。
            if (sender is not ComboBox combo || (!combo.IsKeyboardFocusWithin && !combo.IsDropDownOpen) ||
                combo.DataContext is not SubtitleScriptLine line || combo.SelectedItem is not string speaker) return;
            if (!session.SetScriptLineSpeaker(line, speaker))
                combo.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Opens the mixer speaker assignment dialog for the current state. Its callback clones the
        /// state, renames matching line speakers, and stores the assignments and the naming option.
        /// The save is refused if the document changed while the dialog was open.
        /// </summary>
        private async void ScriptSpeakerAssignments_Click(object sender, RoutedEventArgs e)
        {
            if (!session.UsesMixerScriptInputs || !await FlushScriptBodyAsync() ||
                !ScriptDocumentReady()) return;
            var state = scriptRegistration.GetState();
            if (state is null) return;
            var version = session.ScriptDocumentVersion;
            new ScriptSpeakerAssignmentsWindow(session.ScriptSpeakerNames,
                session.ScriptMixerInputs, state.MixerSpeakerAssignments, state.UseScriptSpeakerNamesInMixer,
                async (assignments, renamed, useScriptNames) =>
                {
                    if (!session.UsesMixerScriptInputs || session.ScriptDocumentVersion != version)
                        return false;
                    var update = ScriptDocumentState.Clone(state);
                    for (int i = 0; i < update.LineSpeakers.Count; i++)
                        if (renamed.TryGetValue(update.LineSpeakers[i] ?? "", out var newName))
                            update.LineSpeakers[i] = newName;
                    update.MixerSpeakerAssignments = assignments;
                    update.UseScriptSpeakerNamesInMixer = useScriptNames;
                    return await RunScriptDocumentOperationAsync(
                        () => scriptRegistration.SaveStateAsync(update), string.Empty);
                })
            { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Frozen so that the one static brush can be shared safely by every window instance.
        /// </summary>
        private static readonly Brush ActiveMicrophoneBrush = CreateActiveBrush();
        /// <summary>
        /// The text last applied to the live preview. Null means the preview must be rebuilt on the
        /// next sync.
        /// </summary>
        private string summaryTarget = string.Empty;

        private static Brush CreateActiveBrush()
        {
            var brush = new SolidColorBrush(Color.FromRgb(0x2D, 0x95, 0x7C));
            brush.Freeze();
            return brush;
        }
        /// <summary>
        /// Unique per window instance. It is put in the drag payload so that drags from another
        /// editor window are refused.
        /// </summary>
        private readonly Guid scriptDragWindow = Guid.NewGuid();
        private readonly CancellationTokenSource scriptRegistrationLifetime = new();
        private string savedScriptDraft = string.Empty;
        /// <summary>
        /// Last Error seen for each observed row. RowChanged shows a notice only when the error
        /// text changes.
        /// </summary>
        private readonly Dictionary<SubtitleEditorUtterance, string> rowNotices = new();
        /// <summary>
        /// Last recorded publication, busy, recognition and visible-text state for each observed
        /// row. RowChanged compares against it to decide whether navigation or auto-scroll needs
        /// updating.
        /// </summary>
        private readonly Dictionary<SubtitleEditorUtterance,
            (bool Published, bool Busy, bool Recognizing, string ScrollState)> observedRows = new();
        private string searchText = string.Empty;
        private bool followLatestEnabled = true;
        /// <summary>
        /// Star widths of the transcript and summary columns, saved while the summary pane is
        /// hidden. They start at 3:2 and are reused when the pane is shown again.
        /// </summary>
        private GridLength transcriptShare = new(3, GridUnitType.Star);
        private GridLength summaryShare = new(2, GridUnitType.Star);
        internal SubtitleEditorWindow(
            SubtitleEditorSession session, Func<bool> getRecognition,
            Func<bool, bool> setRecognition,
            Func<string> getMicrophoneName, Func<double> getLevel,
            Func<string> getMeetingName,
            ISubtitleScriptRegistrationBackend scriptRegistration = null,
            bool showRecognitionControls = true)
        {
            // The session and callbacks are assigned before InitializeComponent, because handlers
            // that fire while the XAML loads read them.
            this.session = session;
            this.scriptRegistration = scriptRegistration;
            this.getRecognition = getRecognition;
            this.setRecognition = setRecognition;
            this.getMicrophoneName = getMicrophoneName;
            this.getLevel = getLevel;
            this.getMeetingName = getMeetingName;
            InitializeComponent();
            HistoryExpander.Collapsed += History_Collapsed;
            HistoryExpander.Expanded += History_Expanded;
            this.showRecognitionControls = showRecognitionControls;
            MicrophoneControls.Visibility = showRecognitionControls
                ? Visibility.Visible
                : Visibility.Collapsed;
            DataContext = session;
            SyncScriptListSelection();
            // Live filtering on IsPublished and DraftText makes the view re-check a row when it is
            // published or its text is edited. The filter and the search therefore stay correct
            // without a full Refresh.
            rowsView = new ListCollectionView(session.Rows) { Filter = MatchesFilter };
            rowsView.LiveFilteringProperties.Add(nameof(SubtitleEditorUtterance.IsPublished));
            rowsView.LiveFilteringProperties.Add(nameof(SubtitleEditorUtterance.DraftText));
            rowsView.IsLiveFiltering = true;
            RowsList.ItemsSource = rowsView;
            SyncPublicationMode();
            InitializeScriptRegistration();
            PreviewKeyDown += ScriptWorkspace_KeyDown;
            session.PropertyChanged += Session_PropertyChanged;
            session.Rows.CollectionChanged += RowsChanged;
            ObserveRows();
            RefreshBulkBar();
            UpdateNavigationButtons();
            UpdateFollowButton();
            liveTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(150),
                DispatcherPriority.Background, LiveTimer_Tick, Dispatcher);
            // Following starts once layout exists, so the first scroll to the newest row has
            // containers to work with.
            Loaded += (_, _) => { UpdateLiveState(); RequestFollowLatest(); };
            Closed += Window_Closed;
            IsVisibleChanged += LiveSummaryVisibility_Changed;
            SyncLiveSummaryView();
        }

        /// <summary>
        /// Runs every 150 ms. The live summary is updated only while both the window and the
        /// summary pane are visible.
        /// </summary>
        private async void LiveTimer_Tick(object sender, EventArgs e)
        {
            UpdateLiveState();
            RefreshKeywordSourceHighlight();
            session.CheckTimeouts(DateTime.UtcNow);
            if (IsVisible && SummaryPane.IsVisible)
            {
                await session.UpdateLiveSummaryAsync(DateTime.UtcNow);
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Gives the draft box whatever height the window can spare, clamped between 80 and
            // 160. Window heights of 700, 800 and 900 give 80, 140 and 160.
            if (ScriptDraftText is not null)
                ScriptDraftText.Height = Math.Clamp(ActualHeight - 660, 80, 160);
        }

        /// <summary>
        /// Refreshes the microphone controls from the host callbacks and puts the meeting name into
        /// the header and the window title.
        /// </summary>
        private void UpdateLiveState()
        {
            if (showRecognitionControls)
            {
                var active = getRecognition();
                MicIcon.Kind = active ? PackIconKind.Stop : PackIconKind.Play;
                MicToggle.ToolTip = active ? "音声認識を停止" : "音声認識を開始";
                MicrophoneName.Text = getMicrophoneName();
                MicrophoneName.ToolTip = MicrophoneName.Text;
                double level = getLevel();
                // Maps levels from -60 to 0 linearly onto 0 to 100, so -30 gives 50. NaN and
                // negative infinity read as 0. At 90 or above (level -6 and up) the bar turns
                // orange.
                MicrophoneLevel.Value = double.IsNaN(level)
                    || double.IsNegativeInfinity(level)
                    ? 0 : Math.Clamp((level + 60) / 60 * 100, 0, 100);
                MicrophoneLevel.Foreground = MicrophoneLevel.Value >= 90 ? Brushes.DarkOrange : Brushes.MediumSeaGreen;
            }
            HeaderSubtitle = getMeetingName();
            Title = HeaderTitle + " — " + HeaderSubtitle;
        }

        private void Mic_Click(object sender, RoutedEventArgs e)
        {
            if (!showRecognitionControls) return;
            // Toggles using the live state read from the host, not the icon, so the button cannot
            // get out of step with the host.
            setRecognition(!getRecognition());
            UpdateLiveState();
            MicToggle.Focus();
        }

        /// <summary>
        /// Ignores Checked events raised by SyncPublicationMode. A real mode change also asks for a
        /// scroll to the latest row.
        /// </summary>
        private void Realtime_Checked(object sender, RoutedEventArgs e)
        {
            if (session is not null && !syncingPublicationMode)
            {
                session.PublicationMode = SubtitlePublicationMode.Realtime;
                RequestFollowLatest();
            }
        }
        private void Confirmation_Checked(object sender, RoutedEventArgs e)
        {
            if (session is not null && !syncingPublicationMode)
            {
                session.PublicationMode = SubtitlePublicationMode.Review;
                RequestFollowLatest();
            }
        }
        private void RegisterScript_Click(object sender, RoutedEventArgs e) => ShowScriptRegistration();
        private void SendScript_Click(object sender, RoutedEventArgs e)
        {
            session.SendSelectedScript();
        }

        private void ScriptColorPicker_Loaded(object sender, RoutedEventArgs e)
            => UpdateScriptColorAccessibility(sender as AppColorPicker);

        private void ScriptColorPicker_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
            => UpdateScriptColorAccessibility(sender as AppColorPicker);

        /// <summary>
        /// Names the picker's inner button after the line number, for screen readers and as a
        /// tooltip. The picker and its DataContext can change separately, so both events call this.
        /// </summary>
        private static void UpdateScriptColorAccessibility(AppColorPicker picker)
        {
            if (picker?.DataContext is not SubtitleScriptLine line
                || picker.FindName("PickerButton") is not FrameworkElement button) return;
            var name = $"台詞{line.Number}の字幕の文字色";
            AutomationProperties.SetName(button, name);
            button.ToolTip = name;
        }

        private void ScriptColorPicker_Changed(object sender, RoutedPropertyChangedEventArgs<Color?> e)
        {
            if (sender is not AppColorPicker picker ||
                picker.DataContext is not SubtitleScriptLine line) return;
            UpdateScriptColorAccessibility(picker);
            // Ignores changes that only echo the line's current colour or the binding restore
            // below. If the session refuses a colour, the picker is reloaded from its binding so
            // that it shows the stored colour.
            if (restoringScriptColor || e.NewValue == ScriptLineColorConverter.Parse(line.ColorHex))
                return;
            if (!session.SetScriptLineColor(line, e.NewValue?.ToString()))
            {
                restoringScriptColor = true;
                try
                {
                    picker.GetBindingExpression(AppColorPicker.SelectedColorProperty)?.UpdateTarget();
                }
                finally { restoringScriptColor = false; }
            }
            UpdateScriptColorAccessibility(picker);
        }

        private void ResetScriptColor_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is SubtitleScriptLine line)
                session.SetScriptLineColor(line, null);
        }

        /// <summary>
        /// Saves the speaker text. A refusal returns false without refreshing the combo box, which
        /// keeps the typed text for another try.
        /// </summary>
        private bool SaveScriptSpeaker(ComboBox editor)
        {
            if (editor?.DataContext is not SubtitleScriptLine line) return true;
            if (!session.SetScriptLineSpeaker(line, editor.Text))
                return false;
            // 未変更の名前でフォーカスを離しても、シート反映中に入力された他行をこの行で上書きしない。
            editor.GetBindingExpression(ComboBox.TextProperty)?.UpdateTarget();
            return true;
        }

        private void ScriptSpeaker_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is ComboBox editor && !editor.IsKeyboardFocusWithin) SaveScriptSpeaker(editor);
        }

        private void ScriptSpeaker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox editor ||
                editor.SelectedItem is not string value) return;
            // The editable combo box's Text may not have caught up with the chosen item yet, so it
            // is set first and the value is then saved.
            editor.SetCurrentValue(ComboBox.TextProperty, value);
            SaveScriptSpeaker(editor);
        }

        /// <summary>
        /// Each combo box changes only its own part of the appearance. The other part is taken from
        /// the line, so the session always gets a complete icon and display-mode pair. If the
        /// change is refused, the box is reloaded from its binding.
        /// </summary>
        private void ScriptSpeakerAppearance_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox editor ||
                editor.DataContext is not SubtitleScriptLine line) return;
            var icon = line.SpeakerIcon;
            var mode = line.SpeakerDisplayMode;
            if (editor.Name == "ScriptSpeakerIconPicker")
            {
                if (editor.SelectedValue is not string selectedIcon) return;
                icon = selectedIcon;
            }
            else if (editor.SelectedValue is ScriptSpeakerDisplayMode selectedMode)
            {
                mode = selectedMode;
            }
            else return;
            if (!session.SetScriptLineSpeakerAppearance(line, icon, mode))
                editor.GetBindingExpression(ComboBox.SelectedValueProperty)?.UpdateTarget();
        }

        private void ScriptAvatar_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox editor ||
                editor.DataContext is not SubtitleScriptLine line ||
                editor.SelectedValue is not string avatarId) return;
            if (!session.SetScriptLineAvatar(line, avatarId))
                editor.GetBindingExpression(ComboBox.SelectedValueProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Keyboard focus is on the text box inside the editable combo box, so this walks up to the
        /// named speaker combo box. It uses the visual parent for visuals and the logical parent
        /// for elements that are not visuals.
        /// </summary>
        private ComboBox FindFocusedScriptSpeaker()
        {
            var dependency = Keyboard.FocusedElement as DependencyObject;
            while (dependency is not null)
            {
                if (dependency is ComboBox { Name: "ScriptLineSpeakerText" } current) return current;
                dependency = dependency is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(dependency)
                    : LogicalTreeHelper.GetParent(dependency);
            }
            return null;
        }

        private void ScriptSpeaker_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (!SaveScriptSpeaker(sender as ComboBox)) return;
            (sender as FrameworkElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private bool SaveScriptTranslation(TextBox editor)
        {
            if (editor?.DataContext is not SubtitleScriptLine line) return true;
            if (!session.SetScriptLineTranslation(line, editor.Text))
                return false;
            editor.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            return true;
        }
        /// <summary>
        /// Commits the one script line editor that is currently in use. A pending body edit starts
        /// a save and returns false; the speaker or translation editor is saved synchronously. True
        /// means nothing is left to commit.
        /// </summary>
        private bool CommitFocusedScriptLineEditor()
        {
            if (scriptUncommittedBody?.DataContext is SubtitleScriptLine current
                && scriptUncommittedBody.Text != current.Text)
                return StartScriptBodySave(scriptUncommittedBody);
            if (FindFocusedScriptSpeaker() is { } speaker) return SaveScriptSpeaker(speaker);
            if (Keyboard.FocusedElement is not TextBox editor) return true;
            return editor.Name switch
            {
                "ScriptLineBodyText"
                    when editor.DataContext is SubtitleScriptLine line
                         && editor.Text != line.Text => StartScriptBodySave(editor),
                "ScriptLineTranslationText" => SaveScriptTranslation(editor),
                _ => true
            };
        }

        private void ScriptTranslation_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            SaveScriptTranslation(sender as TextBox);
        }

        private void ScriptTranslation_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            e.Handled = true;
            if (!SaveScriptTranslation(sender as TextBox)) return;
            (sender as FrameworkElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private GridLength expandedHistoryHeight;

        /// <summary>
        /// Collapsing saves the row height and lets the row shrink to the header. Expanding
        /// restores that height and the 88 px minimum from the XAML.
        /// </summary>
        private void History_Collapsed(object sender, RoutedEventArgs e)
        {
            expandedHistoryHeight = HistoryRow.Height;
            HistoryRow.MinHeight = 0;
            HistoryRow.Height = GridLength.Auto;
        }

        private void History_Expanded(object sender, RoutedEventArgs e)
        {
            HistoryRow.Height = expandedHistoryHeight;
            HistoryRow.MinHeight = 88;
        }

        /// <summary>
        /// Uses a global override cursor so that the resize cursor stays during a drag even when
        /// the pointer leaves the thin splitter. If another divider owns the override, it is handed
        /// over without saving a new previous cursor.
        /// </summary>
        private void Divider_UseResizeCursor(object sender, MouseEventArgs e)
        {
            var current = Mouse.OverrideCursor;
            var divider = (GridSplitter)sender;
            if (cursorOwner is not null && ReferenceEquals(current, cursorOwner.Cursor))
            {
                cursorOwner = divider;
                if (!ReferenceEquals(current, divider.Cursor)) Mouse.OverrideCursor = divider.Cursor;
                return;
            }
            // メイン画面から伝播したカーソルは上書きしない。分割線だけは移動方向を表示する。
            if (!ReferenceEquals(current, Cursors.Arrow)
                && !ReferenceEquals(current, Cursors.SizeAll)
                && !ReferenceEquals(current, Cursors.IBeam)) return;
            previousDividerCursor = current;
            cursorOwner = divider;
            Mouse.OverrideCursor = divider.Cursor;
        }

        /// <summary>
        /// Without an argument it always releases ownership. With a divider it releases only when
        /// that divider owns the override. The saved cursor is restored only if the override is
        /// still this divider's cursor, so a cursor that other code has set since then is not
        /// replaced.
        /// </summary>
        private void RestoreDividerCursor(GridSplitter divider = null)
        {
            if (cursorOwner is null || divider is not null && divider != cursorOwner) return;
            var owned = cursorOwner.Cursor;
            cursorOwner = null;
            if (ReferenceEquals(Mouse.OverrideCursor, owned))
                Mouse.OverrideCursor = previousDividerCursor;
            previousDividerCursor = null;
        }

        /// <summary>
        /// During a resize drag the splitter has mouse capture, so the cursor is kept until the
        /// capture is lost. Divider_LostMouseCapture then restores it if the pointer has left.
        /// </summary>
        private void Divider_MouseLeave(object sender, MouseEventArgs e)
        {
            var divider = (GridSplitter)sender;
            if (!divider.IsMouseCaptured) RestoreDividerCursor(divider);
        }

        private void Divider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            var divider = (GridSplitter)sender;
            if (!divider.IsMouseOver) RestoreDividerCursor(divider);
        }

        private void Divider_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue) RestoreDividerCursor((GridSplitter)sender);
        }

        private void SummaryToggle_Changed(object sender, RoutedEventArgs e) => UpdateSummaryLayout();

        /// <summary>
        /// 要約パネルとスプリッター全体の表示状態から、各パネルの実寸を決定します。
        /// </summary>
        private void UpdateSummaryLayout()
        {
            // この処理は表示モード変更のハンドラより先に初期表示されるため、
            // 要素生成前は保存済みの配分を維持する。
            if (SummaryPane is null) return;
            // Script mode always hides the summary. Hiding it also stops live summarising, so no
            // updates run for a pane that is not visible.
            var visible = SummaryToggle.Visibility == Visibility.Visible
                && !session.IsScriptMode && SummaryToggle.IsChecked == true;
            if (!visible) session.StopLiveSummary();
            // The user's column split is saved only when the pane goes from shown to hidden, so
            // repeated hidden updates never replace it with the collapsed widths.
            if (summaryColumnsActive && !visible)
            {
                transcriptShare = TranscriptColumn.Width;
                summaryShare = DetailColumn.Width;
            }
            SummaryPane.Visibility = SummaryDivider.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            DividerColumn.Width = new GridLength(visible ? 8 : 0);
            DetailColumn.MinWidth = visible ? 320 : 0;
            TranscriptColumn.MinWidth = visible ? 440 : 0;
            // The saved split is applied only when the pane opens. While it stays open, the user's
            // splitter changes are left alone.
            if (visible && !summaryColumnsActive)
            {
                TranscriptColumn.Width = transcriptShare;
                DetailColumn.Width = summaryShare;
            }
            else if (!visible) { TranscriptColumn.Width = new GridLength(1, GridUnitType.Star); DetailColumn.Width = session.IsScriptMode ? GridLength.Auto : new GridLength(0); }
            summaryColumnsActive = visible;
        }

        /// <summary>
        /// Whether the summary columns are laid out for a visible pane right now.
        /// UpdateSummaryLayout uses it to detect the moment the pane opens or closes.
        /// </summary>
        private bool summaryColumnsActive;
        /// <summary>
        /// Writes the session's publication mode and display order into the radios and the order
        /// box. The order box is shown only in Review mode. A DisplayInSendOrder of false selects
        /// "speech order" (index 0), and any other value selects "send order".
        /// </summary>
        private void SyncPublicationMode()
        {
            syncingPublicationMode = true;
            try
            {
                UpdateSummaryLayout();
                DisplayOrderBox.Visibility = session.PublicationMode == SubtitlePublicationMode.Review
                    ? Visibility.Visible : Visibility.Collapsed;
                DisplayOrderBox.SelectedIndex = session.DisplayInSendOrder == false ? 0 : 1;
                RealtimeOption.IsChecked = session.PublicationMode == SubtitlePublicationMode.Realtime;
                ConfirmationOption.IsChecked = session.PublicationMode == SubtitlePublicationMode.Review;
            }
            finally { syncingPublicationMode = false; }
        }

        private void DisplayOrder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (syncingPublicationMode || DisplayOrderBox.SelectedIndex < 0) return;
            session.DisplayInSendOrder = DisplayOrderBox.SelectedIndex == 1;
        }

        /// <summary>
        /// Shows a toast later, at Background priority, and only if the message is still current
        /// then: the session error, or the row's error with the row still present. A message that
        /// was corrected before it was shown is dropped.
        /// </summary>
        private void QueueEditorNotice(string message, SubtitleEditorUtterance row = null)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (closed || !session.IsActive || !IsVisible) return;
                if (row == null ? session.Error != message : !session.Rows.Contains(row) || row.Error != message) return;
                AppSnackbarService.Show(message, this, Wpf.Ui.Controls.ControlAppearance.Light);
            }));
        }

        /// <summary>
        /// Mirrors session changes into the window. Live-summary properties, and a null or empty
        /// property name, resynchronise the preview. Errors that are not validation errors become
        /// toasts. Every change refreshes the script control states, and mode, order and selection
        /// changes resynchronise their controls.
        /// </summary>
        private void Session_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (closed) return;
            if (e.PropertyName == nameof(SubtitleEditorSession.CanGenerate)) QueueBulkBarUpdate();
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName is
                nameof(SubtitleEditorSession.LiveDisplayText)
                or nameof(SubtitleEditorSession.LiveSourceLabel)
                or nameof(SubtitleEditorSession.IsLiveMode)
                or nameof(SubtitleEditorSession.IsLiveRunning))
                SyncLiveSummaryView();
            if (e.PropertyName == nameof(SubtitleEditorSession.Error)
                && session.ValidationError is null && !string.IsNullOrWhiteSpace(session.Error))
                QueueEditorNotice(session.Error);
            UpdateScriptRegistrationState();
            if (e.PropertyName == nameof(SubtitleEditorSession.DisplayInSendOrder))
                SyncPublicationMode();
            if (e.PropertyName == nameof(SubtitleEditorSession.PublicationMode))
            {
                SyncPublicationMode();
                UpdateNavigationButtons();
            }
            if (e.PropertyName == nameof(SubtitleEditorSession.SelectedScriptLine))
                SyncScriptListSelection();
        }

        /// <summary>
        /// Case-insensitive substring match on the draft text. An empty search matches every row,
        /// and a row with no text matches only an empty search.
        /// </summary>
        private bool MatchesSearch(SubtitleEditorUtterance row) => searchText.Length == 0 ||
            (row.DraftText?.Contains(searchText, StringComparison.OrdinalIgnoreCase) ?? false);

        /// <summary>
        /// The Pending filter hides published rows and the Published filter hides unpublished rows.
        /// With All neither item is checked, so every row passes, subject to the search.
        /// </summary>
        private bool MatchesFilter(object item) => item is SubtitleEditorUtterance row &&
            (row.IsPublished ? !FilterPendingItem.IsChecked : !FilterPublishedItem.IsChecked) &&
            MatchesSearch(row);

        private void UtteranceSearch_Changed(object sender, TextChangedEventArgs e)
        {
            // The search is trimmed, so leading or trailing spaces never narrow the results.
            searchText = ((TextBox)sender).Text.Trim();
            rowsView?.Refresh();
            QueueBulkBarUpdate();
        }

        private void OpenFilter_Click(object sender, RoutedEventArgs e)
        {
            var menu = FilterButton.ContextMenu;
            menu.PlacementTarget = FilterChip;
            // Right-aligns the fixed 160 px menu with the filter chip. For example, a 200 px chip
            // gives a 40 px offset.
            menu.HorizontalOffset = FilterChip.ActualWidth - menu.Width;
            menu.IsOpen = true;
        }

        private void FilterItem_Click(object sender, RoutedEventArgs e) =>
            SetFilter((MenuItem)sender);

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            FilterButton.Focus();
            SetFilter(FilterAllItem);
        }

        /// <summary>
        /// Makes the filter items behave as a single choice. The chip shows the active filter and
        /// the clear button, and the view is refreshed before the bulk bar is recounted.
        /// </summary>
        private void SetFilter(MenuItem selected)
        {
            foreach (MenuItem item in FilterButton.ContextMenu.Items) item.IsChecked = item == selected;
            var all = selected == FilterAllItem;
            FilterLabel.Text = all ? "絞り込み" : (string)selected.Header;
            FilterGlyph.Visibility = all ? Visibility.Visible : Visibility.Collapsed;
            ClearFilterButton.Visibility = all ? Visibility.Collapsed : Visibility.Visible;
            rowsView.Refresh();
            QueueBulkBarUpdate();
            RequestFollowLatest();
        }

        /// <summary>
        /// The text part is the draft while a row is being recognised and the published text
        /// otherwise, so changes to each are compared against the right source.
        /// </summary>
        private static (bool Published, bool Busy, bool Recognizing, string ScrollState) CaptureScrollState(
            SubtitleEditorUtterance row) => (
            row.IsPublished, row.IsBusy, row.IsRecognizing,
            row.IsRecognizing ? row.DraftText : row.PublishedText);

        /// <summary>
        /// Brings the subscriptions in line with session.Rows. Rows that have gone are unsubscribed
        /// and forgotten, and new rows are snapshotted, their current error is recorded so no stale
        /// notice is shown, and then they are subscribed.
        /// </summary>
        private void ObserveRows()
        {
            foreach (var row in observedRows.Keys.Where(row => !session.Rows.Contains(row)).ToArray())
            {
                row.PropertyChanged -= RowChanged;
                observedRows.Remove(row);
                rowNotices.Remove(row);
            }
            foreach (var row in session.Rows.Where(row => !observedRows.ContainsKey(row)))
            {
                observedRows.Add(row, CaptureScrollState(row));
                rowNotices[row] = row.Error;
                row.PropertyChanged += RowChanged;
            }
        }

        /// <summary>
        /// Reacts to a row change in this order: a new error raises a notice, editing the focused
        /// row pauses following, and a change to selection, search, recognition or publication
        /// recounts the bulk bar. If the snapshot itself changed, navigation is updated and a
        /// scroll to the latest row is requested, unless a ready editor is focused and recognition
        /// is not involved.
        /// </summary>
        private void RowChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not SubtitleEditorUtterance row || !observedRows.TryGetValue(row, out var original)) return;
            if (rowNotices.GetValueOrDefault(row) != row.Error)
            {
                rowNotices[row] = row.Error;
                if (!closed && session.IsActive && !string.IsNullOrWhiteSpace(row.Error))
                    QueueEditorNotice(row.Error, row);
            }
            // IsEditingUtterance guarantees that the focused element is an editable TextBox, so
            // the cast cannot fail.
            if (IsEditingUtterance && ((FrameworkElement)Keyboard.FocusedElement).DataContext == row)
                PauseFollowLatest();
            var current = CaptureScrollState(row);
            if (row.IsSelected || searchText.Length > 0
                || current.Recognizing != original.Recognizing
                || current.Published != original.Published) QueueBulkBarUpdate();
            if (current == original) return;
            observedRows[row] = current;
            UpdateNavigationButtons();
            if (!HasReadyUtteranceEditor || original.Recognizing || current.Recognizing) RequestFollowLatest();
        }

        private void RowsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ObserveRows();
            QueueBulkBarUpdate();
            UpdateNavigationButtons();
            RequestFollowLatest();
        }

        /// <summary>
        /// The checkbox binding is OneWay, so a user click and the binding's echo both arrive here.
        /// The row is toggled only when its state differs from the checkbox.
        /// </summary>
        private void Range_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox { DataContext: SubtitleEditorUtterance row } box &&
                row.IsSelected != (box.IsChecked == true)) session.ToggleSelection(row);
        }

        private bool bulkBarUpdateQueued;

        /// <summary>
        /// Merges many requests into one RefreshBulkBar at DataBind priority, after the view has
        /// finished its own updates.
        /// </summary>
        private void QueueBulkBarUpdate()
        {
            if (rowsView is null || closed || bulkBarUpdateQueued) return;
            bulkBarUpdateQueued = true;
            _ = Dispatcher.InvokeAsync(() =>
            {
                bulkBarUpdateQueued = false;
                if (!closed) RefreshBulkBar();
            }, DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Shows the bulk bar only when rows are selected, and labels each action with the number
        /// of selected rows it applies to. The select-all box is checked when all selectable
        /// visible rows are selected, unchecked when none are, and indeterminate otherwise, for
        /// example with 1 of 3 selected.
        /// </summary>
        private void RefreshBulkBar()
        {
            var selected = session.SelectedRows;
            BulkBar.Visibility = selected.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            var visible = session.Rows.Where(row => row.CanSelect && MatchesFilter(row)).ToArray();
            var selectedCount = visible.Count(row => row.IsSelected);
            SelectVisibleRows.IsEnabled = visible.Length > 0;
            updatingSelectAll = true;
            try { SelectVisibleRows.IsChecked = selectedCount == 0 ? false : selectedCount == visible.Length ? true : null; }
            finally { updatingSelectAll = false; }
            SetAction(BulkSend, BulkSendLabel, "送信", selected.Count(row => row.CanBatchSend));
            SetAction(BulkShow, BulkShowLabel, "表示", selected.Count(row => row.IsPublished && row.IsHidden));
            SetAction(BulkHide, BulkHideLabel, "非表示", selected.Count(row => row.IsVisibleOnBoard));
            void SetAction(Button button, TextBlock label, string title, int count)
            {
                label.Text = $"{title} ({count})";
                button.IsEnabled = count > 0;
            }
        }

        private bool updatingSelectAll;

        /// <summary>
        /// Adds every selectable visible row to the selection, or removes every one of them. Rows
        /// selected outside the current filter stay selected in both cases.
        /// </summary>
        private void SelectVisibleRows_Changed(object sender, RoutedEventArgs e)
        {
            if (updatingSelectAll || rowsView is null) return;
            var visible = session.Rows.Where(row => row.CanSelect && MatchesFilter(row)).ToArray();
            session.SetSelection(SelectVisibleRows.IsChecked == true
                ? session.SelectedRows.Union(visible) : session.SelectedRows.Except(visible));
            RefreshBulkBar();
        }

        private void ClearSelection_Click(object sender, RoutedEventArgs e) =>
            session.SetSelection(Array.Empty<SubtitleEditorUtterance>());

        private void ChooseRange_Click(object sender, RoutedEventArgs e) =>
            session.BeginRangeSelection();

        private void BulkSend_Click(object sender, RoutedEventArgs e) => session.SendSelected();

        private void BulkShow_Click(object sender, RoutedEventArgs e) =>
            session.SetSelectedVisibility(true);

        private void BulkHide_Click(object sender, RoutedEventArgs e) =>
            session.SetSelectedVisibility(false);

        private void BoardVisibility_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is SubtitleEditorUtterance row) ChangeBoardVisibility(row);
        }

        /// <summary>
        /// Published or hidden rows have their board visibility toggled. A pending row is applied
        /// instead. Without preserveFocus, focus first moves to the latest button, because
        /// IsEditingUtterance would otherwise hold back the scroll requested afterwards.
        /// </summary>
        private void ChangeBoardVisibility(SubtitleEditorUtterance row, bool preserveFocus = false)
        {
            if (closed || !session.IsActive || !row.CanChangeBoardVisibility) return;
            if (preserveFocus) PauseFollowLatest();
            if (row.IsPublished || row.IsHidden)
            {
                session.ToggleVisibility(row);
                UpdateNavigationButtons();
                return;
            }
            if (!preserveFocus) LatestButton.Focus();
            session.Apply(row);
            if (!preserveFocus) RequestFollowLatest();
        }

        private void HidePending_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: SubtitleEditorUtterance row } ||
                !row.CanHidePending) return;
            session.ToggleVisibility(row);
            UpdateNavigationButtons();
        }

        private async void Generate_Click(object sender, RoutedEventArgs e) => await session.GenerateAsync();

        /// <summary>
        /// Opens the prompt editor modally. The prompt is saved only on confirm while the window
        /// and session are still live. Input/output and access errors are reported as a notice
        /// instead of being thrown.
        /// </summary>
        private void EditSummaryPrompt_Click(object sender, RoutedEventArgs e)
        {
            var path = AppConfig.SubtitleSummaryPromptPath;
            var editor = new CEditPrompt(this, Topmost) { Title = "要約プロンプト" };
            var prompt = editor.ShowSetting(ChatGPTManage.LoadSubtitlePrompt(path));
            if (!editor.IsConfirmed || closed || !session.IsActive) return;
            try
            {
                ChatGPTManage.SaveSubtitlePrompt(path, prompt);
                AppSnackbarService.Show(Properties.Resources.PromptSaved, this, Wpf.Ui.Controls.ControlAppearance.Light);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                AppSnackbarService.Show("要約プロンプトを保存できませんでした。", this, Wpf.Ui.Controls.ControlAppearance.Light);
            }
        }

        private void DisplaySummary_Click(object sender, RoutedEventArgs e) => session.DisplaySummary();

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (!session.CanUseSummary) return;
            try { Clipboard.SetText(session.CurrentSummary.Text); }
            catch (ExternalException) { session.Error = "コピーできませんでした。再度操作してください。"; }
        }
        private void DeleteHistory_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { DataContext: SubtitleEditorSummary summary }) session.DeleteHistory(summary);
        }

        private void HistoryJump_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { DataContext: SubtitleEditorSummary summary })
                JumpToHistory(summary);
        }

        private void HistorySelection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox { SelectedItem: SubtitleEditorSummary summary } box)
                box.ScrollIntoView(summary);
        }

        /// <summary>
        /// Lets the session select the summary's source, then pauses following so that the jump is
        /// not undone. The filter is reset and the search cleared if either would hide the selected
        /// rows.
        /// </summary>
        private void JumpToHistory(SubtitleEditorSummary summary)
        {
            var row = session.SelectHistory(summary);
            PauseFollowLatest();
            if (row is null) return;
            if (!FilterAllItem.IsChecked) SetFilter(FilterAllItem);
            if (session.SelectedRows.Any(value => !MatchesSearch(value))) UtteranceSearch.Clear();
            RowsList.ScrollIntoView(row);
        }

        /// <summary>
        /// Any editor focus cancels a queued scroll. Only focus the user gives to an editable
        /// editor pauses following; focus placed by code or on a read-only (recognising) row does
        /// not.
        /// </summary>
        private void Editor_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CancelQueuedFollow();
            if (!placingUtteranceCaret && sender is TextBox { IsReadOnly: false })
                PauseFollowLatest();
        }

        /// <summary>
        /// Leaving an editor releases the ready-editor state, which may let a pending scroll to the
        /// latest row continue.
        /// </summary>
        private void Editor_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            readyUtteranceEditor = null;
            RequestFollowLatest();
        }

        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports the key as Key.System and the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (sender is TextBox editor
                && HandleUtteranceEditorKey(editor, key, Keyboard.Modifiers, e.IsRepeat))
                e.Handled = true;
        }

        /// <summary>
        /// Up on the first line or Down on the last line, with no selection, moves to the
        /// neighbouring row, placing the caret at the end when moving up. Enter with no modifier or
        /// with Ctrl applies the row and moves to the next row. Alt+Enter inserts a newline at the
        /// caret. Any other modifier with Enter, a busy row or a repeated key swallows Enter.
        /// </summary>
        internal bool HandleUtteranceEditorKey(
            TextBox editor, Key key, ModifierKeys modifiers, bool repeat)
        {
            if (editor is not { IsReadOnly: false } ||
                editor.DataContext is not SubtitleEditorUtterance row) return false;
            if (modifiers == ModifierKeys.None &&
                (key == Key.Up || key == Key.Down) && editor.SelectionLength == 0)
            {
                var line = editor.GetLineIndexFromCharacterIndex(editor.CaretIndex);
                var previous = key == Key.Up;
                if (line < 0 || line != (previous ? 0 : editor.LineCount - 1))
                    return false;
                var target = FindAdjacentUtterance(row, previous ? -1 : 1);
                if (target is null) return false;
                FocusUtteranceEditor(target, previous);
                return true;
            }
            if (key != Key.Enter) return false;
            if (repeat) return true;
            if (modifiers == ModifierKeys.Alt)
            {
                int caret = editor.SelectionStart;
                editor.SelectedText = Environment.NewLine;
                editor.CaretIndex = caret + Environment.NewLine.Length;
                return true;
            }
            if (modifiers is not ModifierKeys.None and not ModifierKeys.Control || row.IsBusy) return true;
            // In Review mode, Enter on an unpublished row skips to the next row that is still
            // pending. Otherwise it goes to the next row that is not being recognised.
            bool pendingOnly = !row.IsPublished
                && session.PublicationMode == SubtitlePublicationMode.Review;
            var next = FindAdjacentUtterance(row, 1, pendingOnly);
            // A published row with no changes moves on without a new apply. Otherwise focus moves
            // only if the apply succeeds, so a rejected edit stays in front of the user.
            if (row.IsPublished && !row.IsDirty || session.Apply(row)) FocusUtteranceEditor(next);
            return true;
        }

        /// <summary>
        /// Steps through the filtered view one row at a time from the given row. In pending mode it
        /// returns the first unpublished row that can be applied; otherwise it returns the first
        /// row that is not being recognised. Returns null at either end or when the row is not in
        /// the view.
        /// </summary>
        private SubtitleEditorUtterance FindAdjacentUtterance(
            SubtitleEditorUtterance row, int direction, bool pendingOnly = false)
        {
            var index = rowsView.IndexOf(row);
            if (index < 0) return null;
            for (int i = index + direction; i >= 0 && i < rowsView.Count; i += direction)
            {
                var candidate = (SubtitleEditorUtterance)rowsView.GetItemAt(i);
                if (pendingOnly ? !candidate.IsPublished && candidate.CanApply
                                : !candidate.IsRecognizing) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Selects the row, brings it into view and forces layout so that its container exists. It
        /// then focuses the editor with placingUtteranceCaret set, and remembers the editor and the
        /// row revision so the row is treated as ready but not yet edited.
        /// </summary>
        private void FocusUtteranceEditor(SubtitleEditorUtterance row, bool caretAtEnd = false)
        {
            if (row is null || !rowsView.Contains(row)) return;
            CancelQueuedFollow();
            RowsList.SelectedItem = row;
            RowsList.ScrollIntoView(row);
            RowsList.UpdateLayout();
            placingUtteranceCaret = true;
            try
            {
                if (RowsList.ItemContainerGenerator.ContainerFromItem(row) is ListBoxItem item
                    && item.GetChildOfType<TextBox>() is { } editor
                    && editor.Focus())
                {
                    editor.CaretIndex = caretAtEnd ? editor.Text.Length : 0;
                    readyUtteranceEditor = editor;
                    readyUtteranceRevision = row.Revision;
                }
            }
            finally { placingUtteranceCaret = false; }
        }

        /// <summary>
        /// Moves focus from a row container on to that row's editor. This happens at Input
        /// priority, and only if focus, selection and content are unchanged by then, because a fast
        /// click or key may already have moved focus somewhere else.
        /// </summary>
        private void Rows_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (session.IsScriptMode || e.NewFocus is not ListBoxItem
                { DataContext: SubtitleEditorUtterance row } item || row.IsRecognizing) return;
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!closed && !session.IsScriptMode && Keyboard.FocusedElement == item
                    && item.DataContext == row && RowsList.SelectedItem == row)
                    FocusUtteranceEditor(row);
            }, DispatcherPriority.Input);
        }

        private void Rows_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolling up (positive delta) pauses following. Scrolling down leaves it on.
            if (e.Delta > 0) PauseFollowLatest();
        }

        /// <summary>
        /// Walks up the visual tree from the click. A press on a scroll bar or its thumb means the
        /// user is scrolling, so following is paused.
        /// </summary>
        private void Rows_MouseDown(object sender, MouseButtonEventArgs e)
        {
            for (DependencyObject source = e.OriginalSource as DependencyObject;
                 source is Visual;
                 source = VisualTreeHelper.GetParent(source))
            {
                if (source is ScrollBar or Thumb)
                {
                    PauseFollowLatest();
                    return;
                }
            }
        }

        /// <summary>
        /// The selected row counts only in Review mode, and only when the list itself or that row's
        /// own container has focus. An editor inside the row does not count, so Enter typed there
        /// is left to HandleUtteranceEditorKey.
        /// </summary>
        private SubtitleEditorUtterance FocusedReviewUtterance
        {
            get
            {
                if (session.PublicationMode != SubtitlePublicationMode.Review || !RowsList.IsKeyboardFocusWithin)
                    return null;
                if (RowsList.SelectedItem is not SubtitleEditorUtterance row) return null;
                return RowsList.IsKeyboardFocused
                    || Keyboard.FocusedElement is ListBoxItem { DataContext: SubtitleEditorUtterance current }
                        && current == row ? row : null;
            }
        }

        /// <summary>
        /// Plain Enter applies the unpublished row that has focus in Review mode, then moves focus
        /// to the next pending row. Repeats are swallowed without applying a second time.
        /// </summary>
        internal bool DisplaySelectedUtteranceByKey(Key key, bool repeat,
            ModifierKeys modifiers)
        {
            if (key != Key.Enter || modifiers != ModifierKeys.None ||
                FocusedReviewUtterance is not { IsPublished: false } row) return false;
            if (!repeat)
            {
                var target = FindAdjacentUtterance(row, 1, pendingOnly: true);
                if (session.Apply(row)) FocusUtteranceEditor(target);
            }
            return true;
        }

        /// <summary>
        /// Alt+H toggles board visibility of the row that holds focus, found either from the list
        /// selection or from the container of the focused element. Focus stays where it is.
        /// </summary>
        internal bool ChangeFocusedUtteranceVisibilityByKey(Key key, bool repeat,
            ModifierKeys modifiers)
        {
            if (key != Key.H || modifiers != ModifierKeys.Alt ||
                closed || !session.IsActive || !RowsList.IsKeyboardFocusWithin ||
                Keyboard.FocusedElement is not DependencyObject focus) return false;
            var row = focus == RowsList ? RowsList.SelectedItem as SubtitleEditorUtterance
                : (ItemsControl.ContainerFromElement(RowsList, focus) as ListBoxItem)?.Content
                    as SubtitleEditorUtterance;
            if (row is null) return false;
            if (!repeat) ChangeBoardVisibility(row, preserveFocus: true);
            return true;
        }

        private void Rows_KeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (ChangeFocusedUtteranceVisibilityByKey(key, e.IsRepeat,
                    Keyboard.Modifiers))
            {
                e.Handled = true;
                return;
            }
            // Enter is checked with e.Key, because Alt is never part of it, while Alt+H needs the
            // SystemKey mapping above. Paging or moving upward pauses following so the view stays
            // where the user is reading.
            if (DisplaySelectedUtteranceByKey(e.Key, e.IsRepeat, Keyboard.Modifiers))
            {
                e.Handled = true;
            }
            if (e.Key == Key.PageUp || e.Key == Key.Home || e.Key == Key.Up)
                PauseFollowLatest();
        }

        /// <summary>
        /// Acts as a toggle. While following is on, a click pauses it; otherwise it turns following
        /// back on and scrolls to the latest row.
        /// </summary>
        private void Latest_Click(object sender, RoutedEventArgs e)
        {
            LatestButton.Focus();
            if (followLatestEnabled)
            {
                PauseFollowLatest();
                return;
            }
            followLatestEnabled = true;
            UpdateFollowButton();
            RequestFollowLatest();
        }

        /// <summary>
        /// Only available when the session requires confirmation. It clears search and filter if
        /// they hide the first pending row, pauses following, then focuses the row's editor in
        /// Review mode or just scrolls to it otherwise.
        /// </summary>
        private void FirstUnpublished_Click(object sender, RoutedEventArgs e)
        {
            if (!session.RequireConfirmation) return;
            var row = session.Rows.FirstOrDefault(row => !row.IsPublished && !row.IsHidden);
            if (row is null) return;
            FirstUnpublishedButton.Focus();
            if (!MatchesSearch(row)) UtteranceSearch.Clear();
            if (!rowsView.Contains(row)) SetFilter(FilterAllItem);
            PauseFollowLatest();
            if (session.PublicationMode == SubtitlePublicationMode.Review)
            {
                FocusUtteranceEditor(row);
                return;
            }
            RowsList.ScrollIntoView(row);
        }
        private void UpdateNavigationButtons()
        {
            if (FirstUnpublishedButton is not null)
                FirstUnpublishedButton.IsEnabled = session.Rows.Any(
                    row => !row.IsPublished && !row.IsHidden);
        }

        /// <summary>
        /// True while the editor placed by FocusUtteranceEditor still has focus and its row has not
        /// changed since. Once the row's revision moves on, the editor counts as edited.
        /// </summary>
        private bool HasReadyUtteranceEditor => readyUtteranceEditor?.IsKeyboardFocused == true &&
            readyUtteranceEditor.DataContext is SubtitleEditorUtterance row &&
            row.Revision == readyUtteranceRevision;

        /// <summary>
        /// The user is editing when an editable utterance editor inside the list has focus and it
        /// is not still the untouched ready editor. Auto-scroll holds off while this is true.
        /// </summary>
        private bool IsEditingUtterance => Keyboard.FocusedElement is TextBox
        {
            IsReadOnly: false,
            DataContext: SubtitleEditorUtterance
        } editor && RowsList.IsAncestorOf(editor) && !HasReadyUtteranceEditor;

        /// <summary>
        /// Following shows a filled button and paused shows an outlined one. The tooltip doubles as
        /// the accessible name.
        /// </summary>
        private void UpdateFollowButton()
        {
            LatestButton.Style = followLatestEnabled
                ? (Style)FindResource("DisplayButton") : (Style)FindResource(typeof(Button));
            LatestButton.Background = followLatestEnabled ? ActiveMicrophoneBrush : Brushes.White;
            LatestButton.Foreground = followLatestEnabled ? Brushes.White : ActiveMicrophoneBrush;
            LatestButton.BorderBrush = ActiveMicrophoneBrush;
            LatestButton.ToolTip = followLatestEnabled ? "自動スクロールを停止" : "最下部へ移動して自動スクロールを再開";
            AutomationProperties.SetName(LatestButton, (string)LatestButton.ToolTip);
        }

        /// <summary>
        /// Turns following off and voids any queued scroll, including the second pass.
        /// </summary>
        private void PauseFollowLatest()
        {
            followLatestEnabled = false;
            CancelQueuedFollow();
            UpdateFollowButton();
        }

        private void CancelQueuedFollow()
        {
            followRequested = false;
            scrollGeneration++;
        }

        /// <summary>
        /// Scrolls to the newest row in two passes. The first pass, at Background priority, brings
        /// the last row into view and scrolls to the end. A second pass at ContextIdle repeats
        /// ScrollToEnd after virtualisation has measured the newly created containers, but only if
        /// no cancel happened in between.
        /// </summary>
        private void RequestFollowLatest()
        {
            if (closed || !followLatestEnabled) return;
            followRequested = true;
            if (followQueued) return;
            followQueued = true;
            Dispatcher.InvokeAsync(() =>
            {
                followQueued = false;
                if (!followRequested || closed || !followLatestEnabled) return;
                followRequested = false;
                // The request is dropped while the user is editing or the view is empty. A later
                // row change or focus loss asks again.
                if (IsEditingUtterance || rowsView is null || rowsView.Count == 0) return;
                RowsList.ScrollIntoView(rowsView.GetItemAt(rowsView.Count - 1));
                var viewer = FindTranscriptScroller(RowsList);
                viewer?.ScrollToEnd();
                var generation = scrollGeneration;
                Dispatcher.InvokeAsync(() =>
                {
                    // ScrollIntoViewによる仮想化後の二次スクロールでフォーカス状態が変わる競合を防ぐ。
                    if (!closed && followLatestEnabled && generation == scrollGeneration
                        && !IsEditingUtterance) viewer?.ScrollToEnd();
                }, DispatcherPriority.ContextIdle);
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Depth-first search that returns the list's own ScrollViewer, or the root itself when the
        /// root is one.
        /// </summary>
        private static ScrollViewer FindTranscriptScroller(DependencyObject root)
        {
            if (root is ScrollViewer viewer) return viewer;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                if (FindTranscriptScroller(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
            return null;
        }

        /// <summary>
        /// Marks the window closed first so that pending continuations stop. It then returns the
        /// cursor, cancels script work, stops the timer and the live and generated summaries, and
        /// removes every session and row handler. The DataContext is cleared last so that bindings
        /// release the session.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            closed = true;
            RestoreDividerCursor();
            DisposeScriptRegistration();
            liveTimer.Stop();
            liveTimer.Tick -= LiveTimer_Tick;
            ClearLiveSummaryHighlights();
            session.StopLiveSummary();
            session.CancelGeneration();
            session.PropertyChanged -= Session_PropertyChanged;
            session.Rows.CollectionChanged -= RowsChanged;
            foreach (var row in observedRows.Keys) row.PropertyChanged -= RowChanged;
            observedRows.Clear();
            DataContext = null;
        }
    }
}
