/*
 * Keeps one meeting's caption review list: interim recognition, held remarks and published
 * acknowledgements are joined into a single Rows collection, found by remark id, uid and streaming
 * id. Operators select rows, send edits through the backend and hide published rows. Summaries are
 * built once from a selection or continuously in live mode, and finished ones are kept newest
 * first in History. In script mode, recognised speech is matched against ScriptLines and sent as
 * batches, one at a time, and the script position only moves when the publication is observed.
 * Only heldUids, summaryUids, active, publicationMode and the interlocked version counters use
 * thread-aware access; all other state is changed without locking.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ZalreLia.Services.Meetings;

/// <summary>
/// Notify comes from SubtitleEditorObservable and is called after every state change that bound
/// views show, including computed properties whose inputs changed.
/// </summary>
internal sealed class SubtitleEditorSession : SubtitleEditorObservable, IDisposable
{
    /// <summary>
    /// Every apply, one-shot summary and summary display goes through this backend; live summaries
    /// also need it to implement ISubtitleLiveSummaryBackend, which CanStartLiveSummary checks.
    /// </summary>
    private readonly ISubtitleEditorBackend backend;
    /// <summary>
    /// Maps a published remark id to its row. ObservePublished fills it, ObserveDeleted removes
    /// single ids, and MergeAcknowledgementRow points ids of a merged duplicate at the surviving
    /// row.
    /// </summary>
    private readonly Dictionary<int, SubtitleEditorUtterance> byRemark = [];
    /// <summary>
    /// Maps a held remark's uid to its row. ProcessRecognition ignores any uid already present
    /// here, so one remark never makes two rows.
    /// </summary>
    private readonly Dictionary<string, SubtitleEditorUtterance> byUid = new(StringComparer.Ordinal);
    /// <summary>
    /// Joins the interim row, held remark and publication that share a streaming display id. A null
    /// value marks an id that arrived on two held remarks, so that id no longer matches any row.
    /// </summary>
    private readonly Dictionary<string, SubtitleEditorUtterance> byStreamingId = new(StringComparer.Ordinal);
    /// <summary>
    /// The row that receives interim text for each user code and stream. Entries are never removed
    /// here, so a key keeps pointing at its row after the row is published.
    /// </summary>
    private readonly Dictionary<(string UserCode, string StreamId), SubtitleEditorUtterance> recognizingRows = [];
    /// <summary>
    /// Uids of every summary made by this session, one-shot or live. OwnsSummary reads it, and
    /// entries stay after a summary is deleted or a live draft is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> summaryUids = new(StringComparer.Ordinal);
    /// <summary>
    /// Uids of remarks held for review. Once a uid is here, ReserveIfConfirmationRequired keeps
    /// reserving it even after confirmation is switched off, and HasReviewedSpeechTime uses it to
    /// trust the held speech time.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> heldUids = new(StringComparer.Ordinal);
    /// <summary>
    /// Optional persistence callbacks for script line edits. Each gets the current line texts, the
    /// line index and the new value. False or an exception leaves the line unchanged and sets an
    /// error. Null means changes live in memory only.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, int, string, bool>? saveScriptLineColor;
    private readonly Func<IReadOnlyList<string>, int, string, bool>? saveScriptLineSpeaker;
    private readonly Func<IReadOnlyList<string>, int, string, bool>? saveScriptLineTranslation;
    private readonly Func<bool, bool>? saveScriptIncludeTranslation;
    private readonly Func<IReadOnlyList<string>, int, string, string, bool>? saveScriptLineSpeakerAppearance;
    private readonly Func<IReadOnlyList<string>, int, string, bool>? saveScriptLineAvatar;
    /// <summary>
    /// Which script lines a row carries. A row is registered once when it is built from a script
    /// match or a manual send; the entry stays so later lookups can still find its presentation.
    /// </summary>
    private readonly Dictionary<SubtitleEditorUtterance, ScriptSendBatch> scriptBatches = [];
    /// <summary>
    /// Row display numbers, one per new row and never reused, so numbers follow creation order, not
    /// position in Rows.
    /// </summary>
    private int nextNumber;
    /// <summary>
    /// Used with lastSubmittedAt to give each reviewed row a send-order number and time the first
    /// time it is submitted.
    /// </summary>
    private int nextSubmissionNumber;
    private DateTime lastSubmittedAt;
    private bool displayInSendOrder;
    /// <summary>
    /// Shared by one-shot and live summaries, so their numbers form one sequence.
    /// </summary>
    private int nextSummaryNumber;
    private SubtitleEditorUtterance? rangeStart;
    private SubtitleEditorUtterance? rangeEnd;
    private SubtitleEditorSummary? currentSummary;
    /// <summary>
    /// Cleared only by Dispose. Nearly every member checks it and does nothing afterwards, so late
    /// callbacks cannot change a disposed session.
    /// </summary>
    private volatile bool active = true;
    /// <summary>
    /// Set while GenerateAsync waits for the backend. generation is bumped per request and by
    /// CancelGeneration, and a result is dropped when the counter has moved on.
    /// </summary>
    private CancellationTokenSource? generationCancellation;
    private int generation;
    private string? error;
    private bool isValidationError;
    /// <summary>
    /// True between BeginRangeSelection and the moment both endpoints are known; during this time
    /// setting one endpoint does not change the selection.
    /// </summary>
    private bool choosingRange;
    private bool liveMode;
    /// <summary>
    /// First row of the live summary window. Every row from here to the end of Rows with text is
    /// sent as input.
    /// </summary>
    private SubtitleEditorUtterance? liveStart;
    /// <summary>
    /// Exists only while a live summary runs; cancelling it also cancels the linked per-request
    /// source stored in liveRequestCancellation.
    /// </summary>
    private CancellationTokenSource? liveCancellation;
    private CancellationTokenSource? liveRequestCancellation;
    /// <summary>
    /// Set only while a live request is pending. It tells whether the rows sent are still
    /// unchanged, and InvalidateLiveRequestIfNeeded cancels the request once it returns false.
    /// </summary>
    private Func<bool>? liveInputStillCurrent;
    private bool liveRequestInvalidated;
    private bool liveRequestPending;
    /// <summary>
    /// Bumped by each start and stop, so callbacks and results of an older live request can see
    /// they are stale.
    /// </summary>
    private int liveGeneration;
    /// <summary>
    /// Inputs of the last accepted live summary. An identical window is not sent again, and
    /// keywords and source labels refer to it.
    /// </summary>
    private SubtitleEditorSource[] liveAcceptedSources = [];
    private string liveText = string.Empty;
    private DateTime nextLiveRequest;
    /// <summary>
    /// Starts with the two built-in avatar choices; LoadScript rebuilds it with the same two
    /// entries followed by the script's avatar catalog.
    /// </summary>
    private IReadOnlyList<ZalreLia.Speech.AlternativeText.ScriptAvatarAsset> scriptAvatarChoices = new ZalreLia.Speech.AlternativeText.ScriptAvatarAsset[] { new() { Id = "", Name = "設定に従う" }, new() { Id = "none", Name = "なし" } };
    private bool autoAdvanceEnabled = true;
    /// <summary>
    /// The fifth retryable failure in a row stops live mode, which is why LiveStatus shows the
    /// count out of one less than this.
    /// </summary>
    private const int MaximumLiveFailures = 5;
    private int liveFailures;
    /// <summary>
    /// Streamed partial text of the running live request; it is shown instead of liveText and
    /// cleared when the request ends.
    /// </summary>
    private string? livePreview;
    /// <summary>
    /// Summary object that successive live results update in place. It joins History only when the
    /// live run stops with saving; otherwise it is dropped.
    /// </summary>
    private SubtitleEditorSummary? liveDraftSummary;
    /// <summary>
    /// Kept as a constant so a later successful color save clears this error and no other one.
    /// </summary>
    private const string ScriptColorSaveError = "字幕の文字色を保存できませんでした。元の色を保持しています。";
    private bool scriptTranslationEnabled;
    private bool scriptPreparationMode;
    /// <summary>
    /// Null means mixer routing is off; any non-null list, even an empty one, turns on slot-based
    /// routing of script lines.
    /// </summary>
    private IReadOnlyList<SubtitleScriptMixerInput>? scriptMixerInputs;
    /// <summary>
    /// Script speaker name to mixer input slot; a null slot means the speaker has no destination.
    /// </summary>
    private Dictionary<string, int?> mixerSpeakerAssignments = new(StringComparer.Ordinal);

    /// <summary>
    /// The backend is required; each save callback is optional, and leaving one null makes that
    /// kind of script edit apply only in memory.
    /// </summary>
    public SubtitleEditorSession(string meetingId, ISubtitleEditorBackend backend, Func<IReadOnlyList<string>, int, string, bool>? saveScriptLineColor = null, Func<IReadOnlyList<string>, int, string, bool>? saveScriptLineSpeaker = null, Func<IReadOnlyList<string>, int, string, bool>? saveScriptLineTranslation = null, Func<bool, bool>? saveScriptIncludeTranslation = null, Func<IReadOnlyList<string>, int, string, string, bool>? saveScriptLineSpeakerAppearance = null, Func<IReadOnlyList<string>, int, string, bool>? saveScriptLineAvatar = null)
    {
        MeetingId = meetingId;
        this.backend = backend ?? throw new ArgumentNullException(nameof(backend));
        // Any change to Rows lets a live run that started with no rows take its first row as
        // start, and refreshes the live labels.
        Rows.CollectionChanged += (_, _) => OnLiveRowsChanged();
        this.saveScriptLineColor = saveScriptLineColor;
        this.saveScriptLineSpeaker = saveScriptLineSpeaker;
        this.saveScriptLineTranslation = saveScriptLineTranslation;
        this.saveScriptIncludeTranslation = saveScriptIncludeTranslation;
        this.saveScriptLineSpeakerAppearance = saveScriptLineSpeakerAppearance;
        this.saveScriptLineAvatar = saveScriptLineAvatar;
    }

    public ObservableCollection<SubtitleEditorUtterance> Rows { get; } = [];
    public ObservableCollection<SubtitleEditorSummary> History { get; } = [];
    public ObservableCollection<SubtitleScriptLine> ScriptLines { get; } = [];
    /// <summary>
    /// Always ordered as in Rows, whatever order rows were chosen in, because SetSelection filters
    /// Rows instead of copying its input.
    /// </summary>
    public IReadOnlyList<SubtitleEditorUtterance> SelectedRows { get; private set; } = Array.Empty<SubtitleEditorUtterance>();
    public string MeetingId { get; }
    /// <summary>
    /// True only for uids of summaries this session made, one-shot or live.
    /// </summary>
    internal bool OwnsSummary(string uid)
    {
        return !string.IsNullOrEmpty(uid) && summaryUids.ContainsKey(uid);
    }
    /// <summary>
    /// The uid of the newest summary in History; null when there is none or the session is
    /// disposed.
    /// </summary>
    internal string? TryGetLastSummaryUid()
    {
        return active ? History.FirstOrDefault()?.Uid : null;
    }
    /// <summary>
    /// Whether a summary this session made is shown on the board. Script mode hides it, as it
    /// hides the editor's summary pane.
    /// </summary>
    internal bool IsVisible(string uid)
    {
        return active && OwnsSummary(uid) && !IsScriptMode;
    }
    /// <summary>
    /// Returns true and records the uid while confirmation is required or the uid was held before,
    /// so once held a remark stays held after switching to automatic mode. Blank uids and a
    /// disposed session return false.
    /// </summary>
    internal bool ReserveIfConfirmationRequired(string uid)
    {
        if (!active || string.IsNullOrWhiteSpace(uid) || (!RequireConfirmation && !heldUids.ContainsKey(uid)))
        {
            return false;
        }

        heldUids.TryAdd(uid, 0);
        return true;
    }
    public bool IsActive => active;
    /// <summary>
    /// Raised with the remark id and the row's new hidden state, when an operator toggles a
    /// published row and when an acknowledgement makes a row newly hidden.
    /// </summary>
    internal event Action<SubtitleEditorSession, int, bool>? UtteranceVisibilityChanged;
    /// <summary>
    /// Chooses whether reviewed rows are ordered by their first send instead of speech time. Each
    /// row keeps the value current at its first submission, so a change only affects rows sent
    /// afterwards.
    /// </summary>
    public bool DisplayInSendOrder
    {
        get => displayInSendOrder;
        set
        {
            if (displayInSendOrder == value)
            {
                return;
            }

            displayInSendOrder = value;
            Notify(nameof(DisplayInSendOrder));
        }
    }
    /// <summary>
    /// True in every mode except Realtime, script mode included. Setting it true picks Review, so
    /// it also leaves script mode.
    /// </summary>
    public bool RequireConfirmation
    {
        get => PublicationMode != SubtitlePublicationMode.Realtime;
        set => PublicationMode = value ? SubtitlePublicationMode.Review : SubtitlePublicationMode.Realtime;
    }
    /// <summary>
    /// Non-null only when the current error was set as a validation error; setting Error through
    /// its property clears that flag.
    /// </summary>
    public string? ValidationError => isValidationError ? error : null;
    public string? Error
    {
        get => error;
        internal set => SetError(value, false);
    }
    private void SetError(string? message, bool validation)
    {
        error = message;
        isValidationError = validation;
        Notify(nameof(ValidationError));
        Notify(nameof(Error));
    }
    public bool IsGenerating => generationCancellation is not null;
    /// <summary>
    /// One-shot generation needs a non-empty selection of selectable rows and no live run, pending
    /// range choice or running generation.
    /// </summary>
    public bool CanGenerate => active && !IsLiveRunning && !choosingRange && !IsGenerating && SelectedRows.Count > 0 && SelectedRows.All(row => row.CanSelect);
    public bool CanUseSummary => active && CurrentSummary is not null && !string.IsNullOrWhiteSpace(CurrentSummary.Text);
    public bool HasCurrentSummary => active && CurrentSummary is not null;
    public bool CanDisplaySummary => CanUseSummary && !CurrentSummary!.IsDisplaying;
    /// <summary>
    /// The setter only accepts summaries in History, and null only when History is empty, so a
    /// deleted summary cannot stay current. It follows the current summary's property changes so
    /// text-based flags stay fresh.
    /// </summary>
    public SubtitleEditorSummary? CurrentSummary
    {
        get => currentSummary;
        set
        {
            if (ReferenceEquals(currentSummary, value) || !active || (value is null ? History.Count != 0 : !History.Contains(value)))
            {
                return;
            }

            if (currentSummary is not null)
            {
                currentSummary.PropertyChanged -= SummaryTextChanged;
            }
            currentSummary = value;
            if (currentSummary is not null)
            {
                currentSummary.PropertyChanged += SummaryTextChanged;
            }
            Notify();
        }
    }
    /// <summary>
    /// Edits to the current summary's text change the live display and every flag that tests for
    /// text.
    /// </summary>
    private void SummaryTextChanged(object? sender, PropertyChangedEventArgs e)
    {
        Notify(nameof(LiveDisplayText));
        Notify(nameof(CanCopyLiveSummary));
        Notify(nameof(CanUseSummary));
        Notify(nameof(CanDisplaySummary));
        Notify(nameof(CanFinishLiveSummary));
    }

    /// <summary>
    /// Setting an endpoint goes through SetRangeEndpoint; null is ignored, so a range is cleared
    /// only by BeginRangeSelection or a new selection.
    /// </summary>
    public SubtitleEditorUtterance? RangeStart
    {
        get => rangeStart;
        set { if (value is not null) SetRangeEndpoint(value, true); }
    }
    public SubtitleEditorUtterance? RangeEnd
    {
        get => rangeEnd;
        set { if (value is not null) SetRangeEndpoint(value, false); }
    }
    /// <summary>
    /// True when the selection has gaps in Rows. Endpoints and the range-end marker are then
    /// cleared, because no single range describes it.
    /// </summary>
    public bool ShowSparseSelection { get; private set; }

    public string SelectionLabel => $"{SelectedRows.Count}件選択中";
    public string SelectedNumbers => FormatNumbers(SelectedRows.Select(row => row.Number));

    /// <summary>
    /// Joins runs of consecutive numbers in input order. Example: 1,2,3,5,7,8 gives "#1–#3", "#5"
    /// and "#7–#8" joined by the separator. Descending input gives singletons only, and empty input
    /// gives an empty string.
    /// </summary>
    internal static string FormatNumbers(IEnumerable<int> numbers)
    {
        List<string> ranges = [];
        using var enumerator = numbers.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            return string.Empty;
        }
        var start = enumerator.Current;
        var previous = start;
        while (enumerator.MoveNext())
        {
            if (enumerator.Current != previous + 1)
            {
                ranges.Add(start == previous ? $"#{start}" : $"#{start}–#{previous}");
                start = enumerator.Current;
            }
            previous = enumerator.Current;
        }
        ranges.Add(start == previous ? $"#{start}" : $"#{start}–#{previous}");
        return string.Join("、", ranges);
    }

    /// <summary>
    /// Clears both endpoints, but SelectedRows stays until both new endpoints are set.
    /// </summary>
    public void BeginRangeSelection()
    {
        choosingRange = true;
        rangeStart = rangeEnd = null;
        ShowSparseSelection = false;
        NotifySelection();
    }

    /// <summary>
    /// While a range is being chosen, nothing is selected until both endpoints exist. Otherwise a
    /// missing endpoint takes the given row, so setting one endpoint alone selects that row. Rows
    /// not in Rows are ignored.
    /// </summary>
    private void SetRangeEndpoint(SubtitleEditorUtterance value, bool start)
    {
        if (!active || !Rows.Contains(value))
        {
            return;
        }

        if (start)
        {
            rangeStart = value;
        }
        else
        {
            rangeEnd = value;
        }

        if (choosingRange)
        {
            if (rangeStart is null || rangeEnd is null)
            {
                return;
            }
        }
        else
        {
            rangeStart ??= value;
            rangeEnd ??= value;
        }

        var first = Rows.IndexOf(rangeStart!);
        var second = Rows.IndexOf(rangeEnd!);
        // Order of the endpoints does not matter. Example: endpoints at positions 5 and 2 give
        // Skip(2).Take(4), selecting positions 2 through 5.
        SetSelection(Rows.Skip(Math.Min(first, second)).Take(Math.Abs(second - first) + 1), true);
    }

    /// <summary>
    /// Keeps only rows still in Rows, in Rows order, and always ends range choosing. Unless
    /// keepEndpoints is set, the endpoints become the first and last selected rows, or null for a
    /// gapped selection.
    /// </summary>
    internal void SetSelection(IEnumerable<SubtitleEditorUtterance> rows, bool keepEndpoints = false)
    {
        var selection = rows.ToHashSet();
        SelectedRows = Rows.Where(selection.Contains).ToArray();
        var first = SelectedRows.FirstOrDefault();
        var last = SelectedRows.LastOrDefault();
        choosingRange = false;
        // Gapped when the span from first to last is longer than the count. Example: positions 1,
        // 2 and 4 span 4 rows but hold 3, so the selection is sparse.
        ShowSparseSelection = first is not null && Rows.IndexOf(last!) - Rows.IndexOf(first) + 1 != SelectedRows.Count;
        if (!keepEndpoints)
        {
            rangeStart = ShowSparseSelection ? null : first;
            rangeEnd = ShowSparseSelection ? null : last;
        }

        foreach (var row in Rows)
        {
            row.IsSelected = selection.Contains(row);
            // Only the last row of a contiguous selection gets the range-end marker.
            row.IsRangeEnd = !ShowSparseSelection && ReferenceEquals(row, last);
        }
        NotifySelection();
    }

    private void NotifySelection()
    {
        Notify(nameof(RangeStart));
        Notify(nameof(RangeEnd));
        Notify(nameof(ShowSparseSelection));
        Notify(nameof(SelectedRows));
        Notify(nameof(SelectedNumbers));
        Notify(nameof(SelectionLabel));
        Notify(nameof(CanGenerate));
    }

    /// <summary>
    /// Removes or appends the row and reselects. The endpoints are reset to the new first and last
    /// row, or cleared when a gap appears.
    /// </summary>
    public void ToggleSelection(SubtitleEditorUtterance row)
    {
        if (!active || !Rows.Contains(row) || !row.CanSelect)
        {
            return;
        }

        SetSelection(row.IsSelected
            ? SelectedRows.Where(item => !ReferenceEquals(item, row))
            : SelectedRows.Append(row));
    }

    /// <summary>
    /// Creates or updates the row that shows interim text for one user's stream. Only rows from
    /// local recognition are put in byStreamingId, so a held remark with the same streaming id
    /// later completes this row instead of adding a new one.
    /// </summary>
    internal SubtitleEditorUtterance? ObserveRecognizing(string userCode, string streamId, string text, string language, string userName, DateTime spokenAt, bool isLocal = false, bool fromLocalRecognition = false)
    {
        if (!active || string.IsNullOrWhiteSpace(userCode) || string.IsNullOrWhiteSpace(streamId) || string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var key = (userCode, streamId);
        if (!recognizingRows.TryGetValue(key, out var row))
        {
            // A local stream id already known from a held remark reuses that row. If the id is
            // marked ambiguous (null) or the row is finished or removed, it is returned without
            // being bound to this stream.
            if (isLocal && byStreamingId.TryGetValue(streamId, out row))
            {
                if (row is null || !Rows.Contains(row) || !row.IsRecognizing)
                {
                    return row;
                }
            }
            else
            {
                // A new interim row gets the next number and no uid; the uid comes later with the
                // held remark or publication.
                row = new(++nextNumber, new(null, text, language, 0, spokenAt, "", userName, Array.Empty<string>(), streamId))
                {
                    IsRecognizing = true
                };
                if (isLocal)
                {
                    byStreamingId[streamId] = row;
                }
                Rows.Add(row);
            }
            recognizingRows[key] = row;
        }

        // Updates to removed or finished rows are dropped. Once local recognition has fed a row,
        // only local updates change it.
        if (!Rows.Contains(row) || !row.IsRecognizing || (row.ReceivesLocalRecognition && !fromLocalRecognition))
        {
            return row;
        }

        row.ReceivesLocalRecognition |= fromLocalRecognition;
        row.UserName = userName;
        row.Language = language;
        // New interim text ends the waiting-for-final state that EndRecognizing set. CanGenerate
        // is raised again because it reads the row's CanSelect.
        var awaiting = row.IsAwaitingFinal;
        row.IsAwaitingFinal = false;
        row.DraftText = text;
        row.Notify();
        if (awaiting)
        {
            Notify(nameof(CanGenerate));
        }
        return row;
    }

    /// <summary>
    /// A blank streamId ends every stream of the user. Rows only move to waiting for the final
    /// result; they stay recognizing until a held remark or publication completes them.
    /// </summary>
    internal void EndRecognizing(string userCode, string streamId)
    {
        if (!active)
        {
            return;
        }

        foreach (var entry in recognizingRows.Where(entry => entry.Key.UserCode == userCode && (string.IsNullOrWhiteSpace(streamId) || entry.Key.StreamId == streamId)))
        {
            if (entry.Value.IsRecognizing && !entry.Value.IsAwaitingFinal && Rows.Contains(entry.Value))
            {
                entry.Value.IsAwaitingFinal = true;
                entry.Value.Notify();
                Notify(nameof(CanGenerate));
            }
        }
    }

    /// <summary>
    /// Adds a held remark as a row or joins it to an existing one. The uid is recorded as held
    /// first, even when the row already exists.
    /// </summary>
    public SubtitleEditorUtterance? AddPending(SubtitlePendingRemark pending)
    {
        if (!active || pending is null || string.IsNullOrWhiteSpace(pending.Uid))
        {
            return null;
        }
        heldUids.TryAdd(pending.Uid, 0);
        if (byUid.TryGetValue(pending.Uid, out var existing))
        {
            return existing;
        }
        // A local interim row with the same streaming id becomes this remark's row, so the
        // operator keeps reviewing the same line.
        if (!string.IsNullOrWhiteSpace(pending.StreamingDisplayId)
            && byStreamingId.TryGetValue(pending.StreamingDisplayId, out var recognition)
            && recognition?.IsRecognizing == true
            && Rows.Contains(recognition))
        {
            byUid[pending.Uid] = recognition;
            recognition.CompleteRecognition(pending);
            Notify(nameof(CanGenerate));
            return recognition;
        }
        var row = new SubtitleEditorUtterance(++nextNumber, pending);
        byUid.Add(pending.Uid, row);
        if (!string.IsNullOrWhiteSpace(pending.StreamingDisplayId))
        {
            // A second held remark with the same streaming id replaces the map entry with null, so
            // neither row is later matched by that id and lookups fall back to uid or remark id.
            if (byStreamingId.ContainsKey(pending.StreamingDisplayId))
            {
                byStreamingId[pending.StreamingDisplayId] = null!;
            }
            else
            {
                byStreamingId.Add(pending.StreamingDisplayId, row);
            }
        }
        Rows.Add(row);
        return row;
    }

    /// <summary>
    /// A row's speech time counts as reviewed only for a held, non-script row with a uid and a set
    /// SpokenAt.
    /// </summary>
    private bool HasReviewedSpeechTime(SubtitleEditorUtterance? row)
    {
        return row is { IsScriptSubmission: false, Pending.Uid: { Length: > 0 } uid } && row.Pending.SpokenAt != default && heldUids.ContainsKey(uid);
    }

    /// <summary>
    /// Looks the row up by uid, then remark id, then streaming id, and answers only for reviewed
    /// rows. Ordering uses the send-order choice stored at first submission. Example: row #7 sent
    /// third gives number 3 and its first submit time in send order, else 7 and its speech time.
    /// </summary>
    internal bool TryGetReviewedSpeechOrder(string? uid, int remarkId, string? streamId, out DateTime spokenAt, out DateTime displayOrderTime, out int number)
    {
        spokenAt = default;
        displayOrderTime = default;
        number = 0;
        if (!active)
        {
            return false;
        }
        SubtitleEditorUtterance? row = null;
        if (!string.IsNullOrEmpty(uid))
        {
            byUid.TryGetValue(uid, out row);
        }
        if (row is null && remarkId > 0)
        {
            byRemark.TryGetValue(remarkId, out row);
        }
        if (row is null && !string.IsNullOrEmpty(streamId))
        {
            byStreamingId.TryGetValue(streamId, out row);
        }
        if (!HasReviewedSpeechTime(row))
        {
            return false;
        }
        spokenAt = row!.Pending.SpokenAt;
        var inSendOrder = row.SubmittedInSendOrder ?? DisplayInSendOrder;
        // A row with no first submission time falls back to its speech time even in send order.
        displayOrderTime = inSendOrder ? row.FirstSubmittedAt ?? spokenAt : spokenAt;
        number = inSendOrder ? row.FirstSubmissionNumber : row.Number;
        return true;
    }

    /// <summary>
    /// Handles a publication acknowledgement. The row is found by remark id, then by recognition
    /// key, uid or streaming id. When both a remark row and a matched row exist they are merged,
    /// and when none exists a new row is inserted by speech time.
    /// </summary>
    public void ObservePublished(int remarkId, string uid, string text, string language, string userName, DateTime spokenAt, string? streamingDisplayId = null, bool matchPending = true, string? recognitionUserCode = null)
    {
        if (!active || remarkId <= 0)
        {
            return;
        }
        byRemark.TryGetValue(remarkId, out var row);
        var wasHidden = row?.IsHidden ?? false;
        SubtitleEditorUtterance? matchedByUid = null;
        SubtitleEditorUtterance? matched = null;
        // A recognition key match is found first, but with matchPending a uid match replaces it;
        // the streaming id is tried only when both fail.
        if (!string.IsNullOrWhiteSpace(recognitionUserCode) && !string.IsNullOrWhiteSpace(streamingDisplayId))
        {
            recognizingRows.TryGetValue((recognitionUserCode, streamingDisplayId), out matched);
        }
        if (matchPending)
        {
            if (!string.IsNullOrWhiteSpace(uid) && byUid.TryGetValue(uid, out matchedByUid))
            {
                matched = matchedByUid;
            }
            if (matched is null && !string.IsNullOrWhiteSpace(streamingDisplayId))
            {
                byStreamingId.TryGetValue(streamingDisplayId, out matched);
            }
        }
        if (matched is not null)
        {
            // A matched row that is no longer in Rows means it was deleted, so the whole
            // acknowledgement is ignored.
            if (!Rows.Contains(matched))
            {
                return;
            }
            if (row is not null && !ReferenceEquals(row, matched))
            {
                MergeAcknowledgementRow(row, matched);
            }
            row = matched;
        }
        if (row is null)
        {
            row = new(++nextNumber, new(uid, text, language, 0, spokenAt, "", userName, Array.Empty<string>(), ""));
            row.PublishedText = text;
            // The new row goes after every row spoken at or before it, so equal times keep arrival
            // order. Example: rows spoken at t1, t2, t3 and a new row at t2 give index 2, between
            // t2 and t3.
            var index = 0;
            while (index < Rows.Count && Rows[index].SpokenAt <= spokenAt)
            {
                index++;
            }
            Rows.Insert(index, row);
            // A row inserted between two selected rows leaves a gap; reselecting makes the
            // selection sparse. Example: selected positions 3–5 and an insert at 4 give selected
            // positions 3, 5 and 6.
            if (!choosingRange && !ShowSparseSelection && index > 0 && index < Rows.Count - 1
                && Rows[index - 1].IsSelected && Rows[index + 1].IsSelected)
            {
                SetSelection(SelectedRows);
            }
        }
        byRemark[remarkId] = row;
        if (matchPending && !string.IsNullOrWhiteSpace(uid))
        {
            byUid[uid] = row;
        }
        if (!string.IsNullOrWhiteSpace(streamingDisplayId))
        {
            if (!string.IsNullOrWhiteSpace(recognitionUserCode))
            {
                recognizingRows[(recognitionUserCode, streamingDisplayId)] = row;
            }
            // The first row bound to a streaming id keeps it; a later publication, or a null
            // ambiguity marker, is not overwritten.
            if (matchPending && !byStreamingId.ContainsKey(streamingDisplayId))
            {
                byStreamingId[streamingDisplayId] = row;
            }
        }
        // Rows published without passing through Apply still get their first send stamp, and a
        // reviewed row keeps its held speech time instead of the published one.
        RecordFirstSubmission(row);
        row.Observe(remarkId, text, userName, language, HasReviewedSpeechTime(row) ? row.Pending.SpokenAt : spokenAt);
        Notify(nameof(CanGenerate));
        ObserveScriptPublication(row);
        // The acknowledgement ends the in-flight state that Apply set, after
        // ObserveScriptPublication has used the row's published state.
        row.PublicationSubmitted = false;
        // The event fires only when the row became hidden during this call, for example through a
        // merge with a hidden duplicate.
        if (row.IsHidden && !wasHidden)
        {
            UtteranceVisibilityChanged?.Invoke(this, remarkId, true);
        }
    }

    /// <summary>
    /// Moves everything that points at the duplicate row to the original: map entries, summary
    /// sources and links, the live start and accepted live sources, hidden state and selection.
    /// Then the duplicate leaves Rows.
    /// </summary>
    private void MergeAcknowledgementRow(SubtitleEditorUtterance duplicate, SubtitleEditorUtterance original)
    {
        foreach (var key in byRemark.Where(pair => ReferenceEquals(pair.Value, duplicate)).Select(pair => pair.Key).ToArray())
        {
            byRemark[key] = original;
        }
        foreach (var key in byUid.Where(pair => ReferenceEquals(pair.Value, duplicate)).Select(pair => pair.Key).ToArray())
        {
            byUid[key] = original;
        }
        foreach (var summary in History.Concat(liveDraftSummary is null ? [] : [liveDraftSummary]))
        {
            if (summary.Sources.Any(source => source.Key == duplicate.Key))
            {
                summary.RemapSource(duplicate, original);
                if (!original.SummaryLinks.Contains(summary))
                {
                    original.SummaryLinks.Add(summary);
                }
            }
        }
        if (ReferenceEquals(liveStart, duplicate))
        {
            liveStart = original;
        }
        // Accepted live sources are rewritten to the original's key and number, then deduplicated
        // by key, keeping the first, so a window holding both rows counts it once.
        liveAcceptedSources = liveAcceptedSources
            .Select(source => source.Key == duplicate.Key ? source with { Key = original.Key, Number = original.Number } : source)
            .GroupBy(source => source.Key)
            .Select(group => group.First())
            .ToArray();
        // Summary links stay sorted by summary number after links from the duplicate are added.
        original.SummaryLinks.Sort((left, right) => left.Number.CompareTo(right.Number));
        original.IsHidden |= duplicate.IsHidden;
        // The selection is mapped before the duplicate is removed, so a selected duplicate stays
        // selected as the original.
        var selection = SelectedRows.Select(row => ReferenceEquals(row, duplicate) ? original : row).ToArray();
        Rows.Remove(duplicate);
        SetSelection(selection);
    }

    /// <summary>
    /// Only the remark id entry is removed; uid and streaming id entries still hold the row, which
    /// is why lookups elsewhere check Rows.Contains.
    /// </summary>
    public void ObserveDeleted(int remarkId)
    {
        if (!active || !byRemark.TryGetValue(remarkId, out var row))
        {
            return;
        }

        byRemark.Remove(remarkId);
        Rows.Remove(row);
        SetSelection(SelectedRows);
    }

    /// <summary>
    /// Stamps a reviewed row once with a send time, number and ordering mode. Times never decrease:
    /// if the clock reads 10:00:03 after a stamp of 10:00:05, the row gets 10:00:05. Returns true
    /// only when it stamped, so Apply can roll back.
    /// </summary>
    private bool RecordFirstSubmission(SubtitleEditorUtterance row)
    {
        if (!HasReviewedSpeechTime(row) || row.FirstSubmittedAt is not null)
        {
            return false;
        }
        var submittedAt = DateTime.Now;
        lastSubmittedAt = submittedAt > lastSubmittedAt ? submittedAt : lastSubmittedAt;
        row.FirstSubmittedAt = lastSubmittedAt;
        row.FirstSubmissionNumber = ++nextSubmissionNumber;
        row.SubmittedInSendOrder = DisplayInSendOrder;
        return true;
    }

    /// <summary>
    /// Sends the row's draft text. Script rows must first pass PrepareScriptApply. A refusal rolls
    /// back submission stamps, and CompleteScriptApply runs on every path after the try. Returns
    /// whether the backend accepted the send.
    /// </summary>
    public bool Apply(SubtitleEditorUtterance row)
    {
        if (!active || row is null || !Rows.Contains(row) || !row.CanApply || !PrepareScriptApply(row))
        {
            return false;
        }
        // The sent text is kept as ExpectedText so the later acknowledgement can be compared with
        // what was sent.
        row.ExpectedText = row.DraftText;
        BeginOperation(row);
        var started = false;
        var firstSubmission = !row.IsPublished && RecordFirstSubmission(row);
        try
        {
            // Flagged before the backend call, so lookups that need a published or submitted row,
            // such as TryGetScriptPresentation, already answer for it.
            if (row.IsScriptSubmission && !row.IsPublished)
            {
                row.PublicationSubmitted = true;
            }
            started = backend.Apply(row, row.ExpectedText);
            // A refusal undoes this attempt's first-submission stamp and number, so a later retry
            // gets fresh ones.
            if (!started)
            {
                if (row.IsScriptSubmission && !row.IsPublished)
                {
                    row.PublicationSubmitted = false;
                }
                if (firstSubmission && !row.IsPublished)
                {
                    row.FirstSubmittedAt = null;
                    row.FirstSubmissionNumber = 0;
                    row.SubmittedInSendOrder = null;
                }
                FailOperation(row, "接続を確認して再度反映してください。");
            }
            else if (!row.IsPublished)
            {
                row.PublicationSubmitted = true;
            }
        }
        catch
        {
            FailOperation(row, row.IsScriptSubmission ? "送出結果を確認できません。接続の復旧と反映通知を待っています。" : "発言を反映できませんでした。入力内容は保持しています。");
        }
        CompleteScriptApply(row);
        return started;
    }

    public void ToggleVisibility(SubtitleEditorUtterance row)
    {
        if (!active || row is null || !row.CanToggleVisibility || !Rows.Contains(row))
        {
            return;
        }

        row.IsHidden = !row.IsHidden;
        if (row.RemarkId is { } remarkId)
        {
            UtteranceVisibilityChanged?.Invoke(this, remarkId, row.IsHidden);
        }
        row.Notify();
    }

    /// <summary>
    /// Works on a snapshot and checks each row again, because an earlier Apply can make later rows
    /// unsendable, for example by setting the active script batch.
    /// </summary>
    internal void SendSelected()
    {
        foreach (var row in SelectedRows.Where(item => item.CanBatchSend).ToArray())
        {
            if (row.CanBatchSend)
            {
                Apply(row);
            }
        }
    }

    /// <summary>
    /// Toggles only published rows whose state differs: true unhides hidden rows, false hides
    /// visible ones.
    /// </summary>
    internal void SetSelectedVisibility(bool visible)
    {
        foreach (var row in SelectedRows)
        {
            if (row.IsPublished && row.CanToggleVisibility && row.IsHidden == visible)
            {
                ToggleVisibility(row);
            }
        }
    }

    internal bool IsUtteranceHidden(int remarkId)
    {
        return byRemark.TryGetValue(remarkId, out var row) && row.IsHidden;
    }

    /// <summary>
    /// Uses UTC, matching the clock that CheckTimeouts is given.
    /// </summary>
    private static void BeginOperation(SubtitleEditorUtterance row)
    {
        row.IsBusy = true;
        row.OperationStarted = DateTime.UtcNow;
        row.Error = null;
        row.Notify();
    }
    private static void FailOperation(SubtitleEditorUtterance row, string message)
    {
        row.IsBusy = false;
        row.Error = message;
        row.Notify();
    }

    /// <summary>
    /// Gives up on operations not confirmed within 20 seconds. A script row that was submitted
    /// stays marked submitted so it is not sent twice; a summary still displaying is reset and an
    /// error set.
    /// </summary>
    public void CheckTimeouts(DateTime utcNow)
    {
        foreach (var row in Rows.Where(item => item.IsBusy).ToArray())
        {
            if (utcNow - row.OperationStarted > TimeSpan.FromSeconds(20))
            {
                FailOperation(row, row.IsScriptSubmission && row.PublicationSubmitted ? "台本の反映を確認できません。重複送出を防ぐため、接続の復旧と反映通知を待っています。" : "反映を確認できません。接続を確認して再度操作してください。");
            }
        }
        foreach (var summary in History.Where(item => item.IsDisplaying))
        {
            if (utcNow - summary.DisplayStarted > TimeSpan.FromSeconds(20))
            {
                summary.IsDisplaying = false;
                Error = "要約の表示を確認できません。接続を確認してください。";
                Notify(nameof(CanDisplaySummary));
                Notify(nameof(CanFinishLiveSummary));
            }
        }
    }

    /// <summary>
    /// Builds a one-shot summary from the selected rows. The result is dropped if the session was
    /// disposed, the request was superseded or cancelled, or any source row changed revision or was
    /// removed while waiting.
    /// </summary>
    public async Task GenerateAsync()
    {
        if (!CanGenerate)
        {
            return;
        }

        // Sources copy text and revision now, so later edits can be detected and do not change
        // what was sent.
        var sources = SelectedRows
            .Select(row => new SubtitleEditorSource(row.Key, row.Number, row.DraftText, row.UserName, row.SpokenAt, row.Revision))
            .ToArray();
        if (sources.Any(source => string.IsNullOrWhiteSpace(source.Text)))
        {
            ZalreLia.Infrastructure.Logging.ClsLog.SummaryError(ZalreLia.Services.AI.MiniSummaryFailure.InputEmpty);
            SetError("空の発言を含む範囲は要約できません。", true);
            return;
        }
        var request = ++generation;
        CancellationTokenSource? cancellation = new();
        generationCancellation = cancellation;
        Error = null;
        Notify();
        try
        {
            // Resumes on the captured context because the rest changes observable collections.
            var summary = await backend.GenerateAsync(sources, cancellation.Token).ConfigureAwait(true);
            if (!active || cancellation.IsCancellationRequested || request != generation)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(summary))
            {
                Error = "要約を作成できませんでした。";
                return;
            }
            if (sources.Any(source => !Rows.Any(row => row.Key == source.Key && row.Revision == source.Revision)))
            {
                Error = "生成中に元発言が変更されました。再度要約してください。";
                return;
            }
            var snapshot = new SubtitleEditorSummary(++nextSummaryNumber, summary, sources);
            // The new summary goes first in History, is linked from each source row, and becomes
            // current.
            summaryUids[snapshot.Uid] = 0;
            History.Insert(0, snapshot);
            foreach (var source in sources)
            {
                var utterance = Rows.First(item => item.Key == source.Key);
                utterance.SummaryLinks.Add(snapshot);
                utterance.Notify();
            }
            CurrentSummary = snapshot;
            // The selection is cleared only if it still matches the sources exactly, so a
            // selection changed during generation is kept.
            if (SelectedRows.Select(row => row.Key).SequenceEqual(sources.Select(source => source.Key)))
            {
                SetSelection(Array.Empty<SubtitleEditorUtterance>());
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (SubtitleEditorOperationException exception)
        {
            if (active && request == generation)
            {
                Error = exception.Message;
            }
        }
        catch (Exception exception)
        {
            ZalreLia.Infrastructure.Logging.ClsLog.SummaryError(ZalreLia.Services.AI.MiniSummaryFailure.ApiFailure, exception: exception);
            if (active && request == generation)
            {
                Error = "要約を作成できませんでした。接続と利用設定を確認してください。";
            }
        }
        finally
        {
            // Only the latest request clears generationCancellation, because CancelGeneration or a
            // newer request may already have replaced it; each request disposes its own source.
            if (request == generation)
            {
                generationCancellation = null;
                Notify();
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Makes the summary current and selects its remaining source rows. Returns the first one, or
    /// null when all sources are gone; the error tells whether some or all sources were deleted.
    /// </summary>
    public SubtitleEditorUtterance? SelectHistory(SubtitleEditorSummary summary)
    {
        if (!active || summary is null || !History.Contains(summary))
        {
            return null;
        }

        CurrentSummary = summary;
        var ids = summary.Sources.Select(source => source.Key).ToHashSet();
        var rows = Rows.Where(row => ids.Contains(row.Key)).ToArray();
        SetSelection(rows);
        if (rows.Length == 0)
        {
            Error = "元発言は削除されています。要約は保持しています。";
            return null;
        }

        Error = rows.Length == summary.Sources.Count ? null : "一部の元発言は削除されています。";
        return rows[0];
    }

    /// <summary>
    /// Removes a summary and its row links. A deleted current summary is replaced by the item that
    /// moved into its place, or the new last item. Example: deleting index 2 of three makes
    /// History[1] current. Its uid stays in summaryUids.
    /// </summary>
    public void DeleteHistory(SubtitleEditorSummary summary)
    {
        if (!active || summary is null)
        {
            return;
        }
        var index = History.IndexOf(summary);
        if (index < 0)
        {
            return;
        }

        var wasCurrent = ReferenceEquals(CurrentSummary, summary);
        History.RemoveAt(index);
        if (wasCurrent)
        {
            CurrentSummary = History.Count == 0 ? null : History[Math.Min(index, History.Count - 1)];
        }

        foreach (var row in Rows)
        {
            if (row.SummaryLinks.Remove(summary))
            {
                row.Notify();
            }
        }
    }

    /// <summary>
    /// Marks the summary as displaying before the backend call. On success it stays marked until
    /// ObserveSummary sees the expected text or CheckTimeouts gives up; a refusal or exception
    /// clears it at once.
    /// </summary>
    public void DisplaySummary()
    {
        if (!CanDisplaySummary)
        {
            return;
        }
        var summary = CurrentSummary!;
        summary.IsDisplaying = true;
        summary.ExpectedText = summary.Text;
        summary.DisplayStarted = DateTime.UtcNow;
        Error = null;
        Notify(nameof(CanDisplaySummary));
        Notify(nameof(CanFinishLiveSummary));
        try
        {
            if (backend.DisplaySummary(summary, summary.ExpectedText))
            {
                return;
            }
            Error = "要約を表示できませんでした。接続を確認してください。";
        }
        catch
        {
            Error = "要約を表示できませんでした。";
        }
        summary.IsDisplaying = false;
        Notify(nameof(CanDisplaySummary));
        Notify(nameof(CanFinishLiveSummary));
    }

    /// <summary>
    /// Finds the summary by uid or remark id and records both. Only an exact match with the text
    /// sent ends the displaying state.
    /// </summary>
    public void ObserveSummary(int remarkId, string uid, string text)
    {
        if (!active)
        {
            return;
        }
        var summary = History.FirstOrDefault(item => item.Uid == uid || item.RemarkId == remarkId);
        if (summary is null)
        {
            return;
        }

        summary.RemarkId = remarkId;
        summary.DisplayedText = text;
        if (text == summary.ExpectedText)
        {
            summary.IsDisplaying = false;
        }
        Notify(nameof(CanDisplaySummary));
        Notify(nameof(CanFinishLiveSummary));
    }

    /// <summary>
    /// Bumping generation makes a running GenerateAsync drop its result even if the backend ignores
    /// the token; the source is disposed by that call's finally, not here.
    /// </summary>
    public void CancelGeneration()
    {
        generation++;
        var cancellation = generationCancellation;
        generationCancellation = null;
        cancellation?.Cancel();
        Notify();
    }

    /// <summary>
    /// active is cleared first so the stop and cancel below cannot save a live draft or raise
    /// further state changes.
    /// </summary>
    public void Dispose()
    {
        active = false;
        StopLiveSummary(false);
        CancelGeneration();
        if (currentSummary is not null)
        {
            currentSummary.PropertyChanged -= SummaryTextChanged;
        }
    }
    /// <summary>
    /// Changing the mode first stops any live run, saving its draft to History.
    /// </summary>
    public bool IsLiveMode
    {
        get => liveMode;
        set
        {
            if (liveMode == value)
            {
                return;
            }
            StopLiveSummary();
            liveMode = value;
            NotifyLiveSummary();
        }
    }
    public SubtitleEditorUtterance? LiveStart => liveStart;
    public bool IsLiveRunning => liveCancellation is not null;
    /// <summary>
    /// Live runs cannot start in script mode, during one-shot generation, while a run is active, or
    /// while a request from an earlier run is still pending.
    /// </summary>
    public bool CanStartLiveSummary => active && !IsScriptMode && !IsGenerating && !IsLiveRunning && !liveRequestPending && backend is ISubtitleLiveSummaryBackend;
    public bool CanToggleLiveSummary => IsLiveRunning || CanStartLiveSummary;
    public string LiveActionLabel => IsLiveRunning ? "終了" : "開始";
    public string LiveText => liveText;

    /// <summary>
    /// Keywords come from the live draft while running, otherwise from the current summary.
    /// </summary>
    internal IReadOnlyList<ZalreLia.Services.AI.LiveSummaryKeyword> LiveKeywords =>
        (IsLiveRunning ? liveDraftSummary : CurrentSummary)?.Keywords ?? [];

    /// <summary>
    /// Finds where a keyword lies in its source row. The offset is the quote's position in the
    /// row's DraftText plus the text's position in the quote. Example: quote "ship next week" at 8
    /// in the row and "next" at 5 in it give 13.
    /// </summary>
    internal bool TryLocateKeyword(ZalreLia.Services.AI.LiveSummaryKeyword keyword,
        out SubtitleEditorUtterance? row, out int offset)
    {
        row = null;
        offset = -1;
        if (!active || !LiveKeywords.Contains(keyword) || !LiveDisplayText.Contains(keyword.Text, StringComparison.Ordinal))
        {
            return false;
        }
        row = Rows.FirstOrDefault(candidate => candidate.Key == keyword.SourceKey);
        var quoteStart = row?.DraftText.IndexOf(keyword.Quote, StringComparison.Ordinal) ?? -1;
        if (quoteStart < 0)
        {
            return false;
        }
        offset = quoteStart + keyword.Quote.IndexOf(keyword.Text, StringComparison.Ordinal);
        return true;
    }

    /// <summary>
    /// While running, streamed preview text takes priority over the last accepted text; otherwise
    /// the current summary is shown.
    /// </summary>
    public string LiveDisplayText => IsLiveRunning ? livePreview ?? liveText : CurrentSummary?.Text ?? string.Empty;
    public bool CanCopyLiveSummary => active && !string.IsNullOrWhiteSpace(LiveDisplayText);
    /// <summary>
    /// While running, finishing needs some accepted text; otherwise it follows CanDisplaySummary.
    /// </summary>
    public bool CanFinishLiveSummary => active && (IsLiveRunning ? liveText.Length > 0 : CanDisplaySummary);
    public string LiveOriginLabel => IsLiveRunning
        ? liveStart is null ? "最初の発言から" : $"開始 #{liveStart.Number} → 現在"
        : "最新の発言から";
    /// <summary>
    /// Failure counts are shown against one less than MaximumLiveFailures, because the last allowed
    /// failure stops the run.
    /// </summary>
    public string LiveStatus =>
        !IsLiveRunning ? (liveText.Length > 0 && CurrentSummary?.Text == liveText ? "終了・履歴に保存しました" : "確定前の発言からも開始できます")
        : liveStart is null ? "発言を待っています"
        : liveFailures > 0 ? $"{(liveRequestPending ? "再試行中" : "再試行待ち")}（{liveFailures}/{MaximumLiveFailures - 1}）"
        : liveRequestPending ? "ライブ更新中" : "新しい発言を待っています";

    public string LiveSourceLabel
    {
        get
        {
            if (!IsLiveRunning)
            {
                return string.Empty;
            }
            if (liveStart is not null)
            {
                // If the last row is still being recognised, the label names it; otherwise it
                // lists the accepted source numbers.
                return Rows.LastOrDefault() is { IsRecognizing: true } recognizing
                    ? $"発言 #{recognizing.Number} · 認識中"
                    : liveAcceptedSources.Length == 0 ? string.Empty : "元発言 " + FormatNumbers(liveAcceptedSources.Select(source => source.Number));
            }
            return string.Empty;
        }
    }

    public string LivePlaceholder
    {
        get
        {
            if (IsLiveRunning)
            {
                return liveStart is null ? "発言が届くと要約を開始します。" : "要約を生成しています…";
            }
            return "開始すると、ここに要約が表示されます。";
        }
    }

    private void NotifyLiveSummary()
    {
        foreach (var name in new[] { nameof(IsLiveMode), nameof(LiveStart), nameof(IsLiveRunning), nameof(CanStartLiveSummary), nameof(CanToggleLiveSummary), nameof(LiveOriginLabel), nameof(LivePlaceholder), nameof(LiveActionLabel), nameof(LiveText), nameof(LiveDisplayText), nameof(CanCopyLiveSummary), nameof(CanFinishLiveSummary), nameof(LiveStatus), nameof(LiveSourceLabel), nameof(CanGenerate) })
        {
            Notify(name);
        }
    }

    /// <summary>
    /// A run started with no rows takes the first row that appears as its start.
    /// </summary>
    private void OnLiveRowsChanged()
    {
        if (IsLiveRunning && liveStart is null)
        {
            liveStart = Rows.FirstOrDefault();
        }
        NotifyLiveSummary();
    }

    /// <summary>
    /// The window begins at the current last row, so earlier remarks are not summarised. A minimum
    /// next request time lets the first update send at once.
    /// </summary>
    public void StartLiveSummary()
    {
        if (!IsLiveMode || !CanStartLiveSummary)
        {
            return;
        }

        liveStart = Rows.LastOrDefault();
        liveText = string.Empty;
        livePreview = null;
        liveAcceptedSources = [];
        liveCancellation = new();
        liveGeneration++;
        nextLiveRequest = DateTime.MinValue;
        liveFailures = 0;
        Error = null;
        NotifyLiveSummary();
    }

    /// <summary>
    /// Runs one live step per call. While a request is pending it only checks whether the input
    /// went stale. Otherwise, once the retry delay has passed, it sends the window and, on success,
    /// replaces liveText and the draft summary.
    /// </summary>
    public async Task UpdateLiveSummaryAsync(DateTime now)
    {
        if (!active || !IsLiveRunning)
        {
            return;
        }
        Notify(nameof(LiveSourceLabel));
        if (liveRequestPending)
        {
            InvalidateLiveRequestIfNeeded();
            return;
        }
        if (now < nextLiveRequest || liveStart is null)
        {
            return;
        }

        // A start row that has been removed ends the run, saving the draft.
        var startIndex = Rows.IndexOf(liveStart);
        if (startIndex < 0)
        {
            StopLiveSummary();
            Error = "開始発言が削除されたため、ライブ要約を終了しました。";
            return;
        }

        var source = Rows.Skip(startIndex).Where(row => !string.IsNullOrWhiteSpace(row.DraftText)).ToArray();
        var sources = source.Select(row => new SubtitleEditorSource(row.Key, row.Number, row.DraftText, row.UserName, row.SpokenAt, row.Revision)).ToArray();
        // An empty window clears the draft and accepted state, so stale text is not kept for
        // inputs that vanished.
        if (sources.Length == 0)
        {
            if (liveAcceptedSources.Length > 0)
            {
                ClearLiveDraftSummary();
                liveText = string.Empty;
                liveAcceptedSources = [];
                NotifyLiveSummary();
            }
            return;
        }
        // Unchanged input is not sent again; only key, text and speaker are compared.
        if (SameLiveInput(sources, liveAcceptedSources))
        {
            return;
        }
        // Rows still being recognised may grow while waiting; LiveSourcesAreCurrent accepts longer
        // text for them only.
        var partialKeys = source.Where(row => row.IsRecognizing).Select(row => row.Key).ToHashSet();
        var cancellation = liveCancellation!;
        // Linked to the run's source, so stopping the run cancels the request, while an
        // invalidation cancels only this request.
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
        var token = requestCancellation.Token;
        var context = SynchronizationContext.Current;
        var request = liveGeneration;
        // The last accepted text goes to the backend and seeds the preview projection, so streamed
        // pieces are shown against it.
        var accepted = liveText;
        var prefix = new System.Text.StringBuilder();
        var projection = new ZalreLia.Services.AI.LiveSummaryStreamProjection(accepted);
        liveRequestPending = true;
        liveRequestInvalidated = false;
        liveRequestCancellation = requestCancellation;
        liveInputStillCurrent = () => LiveSourcesAreCurrent(sources, partialKeys);
        // The next request is due at least two seconds after this one starts, even if it finishes
        // sooner.
        nextLiveRequest = now.AddSeconds(2);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        NotifyLiveSummary();
        try
        {
            var summary = await ((ISubtitleLiveSummaryBackend)backend).GenerateLiveAsync(
                sources,
                accepted,
                delta => OnLiveContextAsync(
                    context,
                    () =>
                    {
                        // Pieces from a stopped or restarted run, a cancelled request or stale
                        // input are dropped. The rest are added up and passed through
                        // LiveSummaryKeywords.Body and the projection to give the preview.
                        if (!active || request != liveGeneration || token.IsCancellationRequested)
                        {
                            return;
                        }
                        if (InvalidateLiveRequestIfNeeded())
                        {
                            return;
                        }
                        prefix.Append(delta);
                        SetLivePreview(projection.Update(ZalreLia.Services.AI.LiveSummaryKeywords.Body(
                            prefix.ToString())));
                    },
                    token),
                token).ConfigureAwait(true);
            if (!active || token.IsCancellationRequested || request != liveGeneration)
            {
                return;
            }
            if (InvalidateLiveRequestIfNeeded())
            {
                return;
            }
            // An empty body after trimming counts as a retryable EmptyOutputText failure through
            // the exception handler below.
            var text = ZalreLia.Services.AI.LiveSummaryKeywords.Body(summary).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                ZalreLia.Infrastructure.Logging.ClsLog.SummaryError(ZalreLia.Services.AI.MiniSummaryFailure.EmptyOutputText);
                throw new SubtitleEditorOperationException("要約結果が空でした。", ZalreLia.Services.AI.MiniSummaryFailure.EmptyOutputText);
            }
            liveText = text;
            liveAcceptedSources = sources;
            UpdateLiveDraftSummary();
            // UpdateLiveDraftSummary has just made sure the draft exists; keywords are parsed from
            // the full response against the sources sent.
            liveDraftSummary!.Keywords = ZalreLia.Services.AI.LiveSummaryKeywords.Parse(summary, sources);
            liveFailures = 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellations caused by stopping, restarting or invalidation are ignored; any other
            // cancellation, such as one raised inside the backend, counts as a timeout.
            if (active && request == liveGeneration && !cancellation.IsCancellationRequested
                && !InvalidateLiveRequestIfNeeded())
            {
                ZalreLia.Infrastructure.Logging.ClsLog.SummaryError(ZalreLia.Services.AI.MiniSummaryFailure.TimedOut);
                // The failure time is the step's time plus the request's elapsed time, so back-off
                // runs from when it failed.
                HandleLiveFailure(new SubtitleEditorOperationException("要約がタイムアウトしました。", ZalreLia.Services.AI.MiniSummaryFailure.TimedOut), now + System.Diagnostics.Stopwatch.GetElapsedTime(started));
            }
        }
        catch (Exception exception)
        {
            if (active && request == liveGeneration && !cancellation.IsCancellationRequested
                && !InvalidateLiveRequestIfNeeded())
            {
                HandleLiveFailure(exception, now + System.Diagnostics.Stopwatch.GetElapsedTime(started));
            }
        }
        finally
        {
            liveRequestPending = false;
            liveRequestCancellation = null;
            liveInputStillCurrent = null;
            livePreview = null;
            // StopLiveSummary does not dispose a run's source while a request is pending, so the
            // request disposes it here once the run has been stopped or restarted.
            if (request != liveGeneration)
            {
                cancellation.Dispose();
            }
            if (active)
            {
                NotifyLiveSummary();
            }
        }
    }

    /// <summary>
    /// Retryable failures back off for 2 to the power of the failure count, in seconds: 2, 4, 8 and
    /// 16, or longer when the exception asks for it. The fifth one stops the run. Other failures
    /// stop it at once with their message.
    /// </summary>
    private void HandleLiveFailure(Exception exception, DateTime failedAt)
    {
        var operation = exception as SubtitleEditorOperationException;
        var failure = operation?.Failure ?? ZalreLia.Services.AI.MiniSummaryFailure.ApiFailure;
        // Exceptions of other types are logged here as ApiFailure and so are retried.
        if (operation is null)
        {
            ZalreLia.Infrastructure.Logging.ClsLog.SummaryError(failure, exception: exception);
        }
        var retryable = failure is ZalreLia.Services.AI.MiniSummaryFailure.TimedOut
            or ZalreLia.Services.AI.MiniSummaryFailure.ApiFailure
            or ZalreLia.Services.AI.MiniSummaryFailure.RateLimited
            or ZalreLia.Services.AI.MiniSummaryFailure.InvalidResponse
            or ZalreLia.Services.AI.MiniSummaryFailure.EmptyOutputText
            or ZalreLia.Services.AI.MiniSummaryFailure.MissingStatus
            or ZalreLia.Services.AI.MiniSummaryFailure.InvalidStatus
            or ZalreLia.Services.AI.MiniSummaryFailure.MissingOutput
            or ZalreLia.Services.AI.MiniSummaryFailure.MissingMessage
            or ZalreLia.Services.AI.MiniSummaryFailure.MissingContent
            or ZalreLia.Services.AI.MiniSummaryFailure.MissingOutputText
            or ZalreLia.Services.AI.MiniSummaryFailure.MissingText
            or ZalreLia.Services.AI.MiniSummaryFailure.InvalidJson
            or ZalreLia.Services.AI.MiniSummaryFailure.IncompleteResponse
            or ZalreLia.Services.AI.MiniSummaryFailure.TransportFailure
            or ZalreLia.Services.AI.MiniSummaryFailure.EmptyResponseBody;
        if (!retryable)
        {
            StopLiveSummary();
            Error = operation?.Message;
            return;
        }

        liveFailures++;
        if (liveFailures >= MaximumLiveFailures)
        {
            StopLiveSummary();
            Error = $"ライブ要約を更新できませんでした（{MaximumLiveFailures}回連続）。" +
                (liveText.Length > 0 ? "最後に成功した要約を保持しています。" : string.Empty) +
                "接続を確認し、再開するには「開始」を押してください。";
            return;
        }

        var delay = TimeSpan.FromSeconds(1 << liveFailures);
        if (operation?.RetryAfter is { } retryAfter
            && retryAfter > delay)
        {
            delay = retryAfter;
        }
        nextLiveRequest = failedAt + delay;
    }

    /// <summary>
    /// The first success creates the draft with a new number and uid; later ones update it in
    /// place. Row links are kept in step with the accepted sources, added and removed.
    /// </summary>
    private void UpdateLiveDraftSummary()
    {
        if (liveDraftSummary is null)
        {
            liveDraftSummary = new SubtitleEditorSummary(++nextSummaryNumber, liveText, liveAcceptedSources);
            summaryUids[liveDraftSummary.Uid] = 0;
        }
        else
        {
            liveDraftSummary.UpdateSnapshot(liveText, liveAcceptedSources);
        }
        var ids = liveAcceptedSources.Select(source => source.Key).ToHashSet();
        foreach (var row in Rows)
        {
            if (ids.Contains(row.Key))
            {
                if (!row.SummaryLinks.Contains(liveDraftSummary))
                {
                    row.SummaryLinks.Add(liveDraftSummary);
                }
                row.Notify();
            }
            else if (row.SummaryLinks.Remove(liveDraftSummary))
            {
                row.Notify();
            }
        }
    }

    /// <summary>
    /// Unlinks and drops the draft without adding it to History; its uid stays in summaryUids.
    /// </summary>
    private void ClearLiveDraftSummary()
    {
        if (liveDraftSummary is null)
        {
            return;
        }
        foreach (var row in Rows)
        {
            if (row.SummaryLinks.Remove(liveDraftSummary))
            {
                row.Notify();
            }
        }
        liveDraftSummary = null;
    }

    /// <summary>
    /// Once a request is marked stale it stays stale until the next request resets the flag, so
    /// later checks do not call the current-input test again.
    /// </summary>
    private bool InvalidateLiveRequestIfNeeded()
    {
        if (!liveRequestInvalidated && liveInputStillCurrent is not null && !liveInputStillCurrent())
        {
            liveRequestInvalidated = true;
            SetLivePreview(null);
            liveRequestCancellation?.Cancel();
        }
        return liveRequestInvalidated;
    }

    private void SetLivePreview(string? text)
    {
        if (livePreview == text)
        {
            return;
        }
        livePreview = text;
        Notify(nameof(LiveDisplayText));
        Notify(nameof(CanCopyLiveSummary));
    }

    /// <summary>
    /// A source is current while its row exists with the same speaker and text. Rows still being
    /// recognised may also have grown: sent "hello" and now "hello wor" is current, but any change
    /// to a finished row is stale.
    /// </summary>
    private bool LiveSourcesAreCurrent(SubtitleEditorSource[] sources, HashSet<Guid> partialKeys)
    {
        var current = Rows.ToDictionary(row => row.Key);
        return sources.All(source => current.TryGetValue(source.Key, out var row)
            && row.UserName == source.UserName
            && (row.DraftText == source.Text || (partialKeys.Contains(source.Key)
                && row.DraftText.StartsWith(source.Text, StringComparison.Ordinal))));
    }

    /// <summary>
    /// Runs a streamed piece on the captured context: inline if there is none or it is already
    /// current, else posted. WaitAsync lets cancellation end the backend's wait before the posted
    /// work runs, and asynchronous continuations keep callers off the posting thread.
    /// </summary>
    private static Task OnLiveContextAsync(SynchronizationContext? context, Action apply, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (context is null || ReferenceEquals(context, SynchronizationContext.Current))
        {
            apply();
            return Task.CompletedTask;
        }
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        context.Post(_ =>
        {
            try
            {
                if (!token.IsCancellationRequested)
                {
                    apply();
                }
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        }, null);
        return completion.Task.WaitAsync(token);
    }

    /// <summary>
    /// Compares in order by key, text and speaker only; number, speech time and revision are not
    /// compared.
    /// </summary>
    private static bool SameLiveInput(SubtitleEditorSource[] a, SubtitleEditorSource[] b) =>
        a.Length == b.Length && a.Zip(b).All(pair =>
            pair.First.Key == pair.Second.Key && pair.First.Text == pair.Second.Text && pair.First.UserName == pair.Second.UserName);

    /// <summary>
    /// Stops the run and bumps liveGeneration so pending pieces and results are dropped. With save,
    /// the draft goes into History as current; otherwise it is unlinked and dropped. The source is
    /// disposed here only if no request still uses it.
    /// </summary>
    public void StopLiveSummary(bool save = true)
    {
        var cancellation = liveCancellation;
        if (cancellation is null)
        {
            return;
        }

        liveCancellation = null;
        livePreview = null;
        liveGeneration++;
        cancellation.Cancel();
        if (!liveRequestPending)
        {
            cancellation.Dispose();
        }
        if (save && active && liveDraftSummary is not null)
        {
            History.Insert(0, liveDraftSummary);
            CurrentSummary = liveDraftSummary;
            liveDraftSummary = null;
        }
        else
        {
            ClearLiveDraftSummary();
        }
        NotifyLiveSummary();
    }
    public IReadOnlyList<ZalreLia.Speech.AlternativeText.ScriptAvatarAsset> ScriptAvatarChoices => scriptAvatarChoices;
    /// <summary>
    /// Starts with an empty choice, then script speakers and, with mixer routing on, assigned mixer
    /// speakers, without duplicates.
    /// </summary>
    public IReadOnlyList<string> ScriptSpeakerNames => [.. new[] { string.Empty }
        .Concat(ScriptLines.Select(line => line.SpeakerName))
        .Concat(UsesMixerScriptInputs ? mixerSpeakerAssignments.Keys : Enumerable.Empty<string>())
        .Distinct(StringComparer.Ordinal)];
    public IReadOnlyList<ZalreLia.Speech.AlternativeText.ScriptSpeakerIconOption> ScriptSpeakerIcons => ZalreLia.Speech.AlternativeText.ScriptSpeakerPresentation.Icons;
    public IReadOnlyList<ZalreLia.Speech.AlternativeText.ScriptSpeakerDisplayOption> ScriptSpeakerDisplayModes => ZalreLia.Speech.AlternativeText.ScriptSpeakerPresentation.Modes;
    /// <summary>
    /// Saves the setting first. On failure the value is kept and the change is raised again so a
    /// bound control reverts. Success clears only this setting's save error.
    /// </summary>
    public bool ScriptTranslationEnabled
    {
        get => scriptTranslationEnabled;
        set
        {
            if (!active || scriptTranslationEnabled == value)
            {
                return;
            }
            try
            {
                if (saveScriptIncludeTranslation is not null && !saveScriptIncludeTranslation(value))
                {
                    Error = "翻訳の表示設定を保存できませんでした。元の設定を保持しています。";
                    Notify(nameof(ScriptTranslationEnabled));
                    return;
                }
            }
            catch (Exception)
            {
                Error = "翻訳の表示設定を保存できませんでした。元の設定を保持しています。";
                Notify(nameof(ScriptTranslationEnabled));
                return;
            }
            scriptTranslationEnabled = value;
            if (Error == "翻訳の表示設定を保存できませんでした。元の設定を保持しています。")
            {
                Error = null;
            }
            Notify(nameof(ScriptTranslationEnabled));
            NotifyScriptPresentationChanged();
        }
    }
    internal event Action? ScriptPresentationChanged;
    internal bool IsScriptOrderPreview => scriptOrderPreview;
    internal int ScriptDocumentVersion => scriptDocumentVersion;
    /// <summary>
    /// Entering preparation selects the first line if none is selected. The routing version is
    /// bumped so recognition captured in the other mode is not matched.
    /// </summary>
    public bool IsScriptPreparationMode
    {
        get => scriptPreparationMode;
        set
        {
            if (scriptPreparationMode == value)
            {
                return;
            }
            scriptPreparationMode = value;
            if (value && SelectedScriptLine is null)
            {
                SelectedScriptLine = ScriptLines.FirstOrDefault();
            }
            Interlocked.Increment(ref routingVersion);
            Notify(nameof(IsScriptPreparationMode));
            Notify(nameof(IsScriptPerformanceMode));
            Notify(nameof(IsScriptPreparationVisible));
            Notify(nameof(IsScriptPerformanceVisible));
            RefreshScriptState();
        }
    }
    public bool IsScriptPerformanceMode => !IsScriptPreparationMode;
    public bool IsScriptPreparationVisible => IsScriptMode && IsScriptPreparationMode;
    public bool IsScriptPerformanceVisible => IsScriptMode && IsScriptPerformanceMode;
    /// <summary>
    /// Each presentation change bumps the document version before raising the event, so handlers
    /// read the new version.
    /// </summary>
    private void NotifyScriptPresentationChanged()
    {
        Interlocked.Increment(ref scriptDocumentVersion);
        ScriptPresentationChanged?.Invoke();
    }
    /// <summary>
    /// Undefined values are ignored. Entering script mode stops a live run first, saving its draft,
    /// since live runs cannot exist in script mode.
    /// </summary>
    public SubtitlePublicationMode PublicationMode
    {
        get => publicationMode;
        set
        {
            if (!Enum.IsDefined(value) || publicationMode == value)
            {
                return;
            }
            if (value == SubtitlePublicationMode.Script)
            {
                StopLiveSummary();
            }
            publicationMode = value;
            Interlocked.Increment(ref routingVersion);
            Notify(nameof(PublicationMode));
            Notify(nameof(RequireConfirmation));
            Notify(nameof(IsScriptMode));
            Notify(nameof(IsScriptPreparationVisible));
            Notify(nameof(IsScriptPerformanceVisible));
            RefreshScriptState();
        }
    }
    public bool IsScriptMode => PublicationMode == SubtitlePublicationMode.Script;
    private volatile SubtitlePublicationMode publicationMode;
    /// <summary>
    /// Callers capture this with the mode when recognition arrives; ProcessRecognition auto-matches
    /// only if it has not changed since.
    /// </summary>
    internal int RoutingVersion => Volatile.Read(in routingVersion);
    private int routingVersion;
    private ZalreLia.Speech.AlternativeText.ScriptPlaybackMatcher? playbackMatcher;
    private int nextScriptIndex;
    private SubtitleScriptLine? selectedScriptLine;
    private ScriptSendBatch? activeScriptBatch;
    private bool scriptOrderPreview;
    private int scriptOrderPreviewNext;
    private int scriptDocumentVersion;
    /// <summary>
    /// A change bumps the routing version, so recognition captured before it is not auto-matched.
    /// </summary>
    public bool AutoAdvanceEnabled
    {
        get => autoAdvanceEnabled;
        set
        {
            if (autoAdvanceEnabled == value)
            {
                return;
            }
            autoAdvanceEnabled = value;
            Interlocked.Increment(ref routingVersion);
            Notify(nameof(AutoAdvanceEnabled));
        }
    }
    /// <summary>
    /// Only lines of the current script, or null, are accepted; other values are ignored without a
    /// change event.
    /// </summary>
    public SubtitleScriptLine? SelectedScriptLine
    {
        get => selectedScriptLine;
        set
        {
            if (value is not null && !ScriptLines.Contains(value))
            {
                return;
            }
            selectedScriptLine = value;
            Notify(nameof(SelectedScriptLine));
            Notify(nameof(SelectedScriptMixerDestination));
            Notify(nameof(CanSendSelectedScript));
        }
    }
    public bool CanSendSelectedScript => active && IsScriptMode && !IsScriptPreparationMode && !scriptOrderPreview && (SelectedScriptLine?.CanSend ?? false);
    /// <summary>
    /// Replacing the script waits until no batch is awaiting its acknowledgement.
    /// </summary>
    public bool CanReplaceScript => activeScriptBatch is null;
    public string ScriptProgress => ScriptLines.Count == 0
        ? "台本が未登録です。台本登録から文章またはテキストファイルを登録してください。"
        : activeScriptBatch is not null ? "送出の反映を確認しています。未確認の間は次の送出を保留します。"
        : nextScriptIndex < ScriptLines.Count ? $"次の照合位置: {nextScriptIndex + 1} / {ScriptLines.Count}　送出済み: {ScriptLines.Count(line => line.IsSent)}"
        : "台本の最後まで進みました。認識結果は保留一覧に残ります。";

    /// <summary>
    /// Loads a script state. Line ids come from the state when their count matches, else current
    /// ids if the texts are the same, else new ids. For the same document, lines are updated in
    /// place and progress kept. Otherwise pending batches are retired, lines rebuilt and the match
    /// position reset.
    /// </summary>
    internal void LoadScript(ZalreLia.Speech.AlternativeText.ScriptMatcherState state)
    {
        if (!active)
        {
            return;
        }
        state ??= new();
        var matcher = new ZalreLia.Speech.AlternativeText.ScriptPlaybackMatcher(state);
        // Only its LineIds are used, as the current ids when the loaded texts equal the current
        // ones.
        var normalizedState = new ZalreLia.Speech.AlternativeText.ScriptMatcherState
        {
            ScriptLines = ScriptLines.Select(line => line.Text).ToList(),
            LineIds = ScriptLines.Select(line => line.Id).ToList()
        };
        var ids = state.LineIds is not null && state.LineIds.Count == matcher.Lines.Count
            ? ZalreLia.Speech.AlternativeText.ScriptDocumentState.NormalizeIds(state.LineIds, matcher.Lines.Count)
            : ScriptLines.Select(line => line.Text).SequenceEqual(matcher.Lines)
                ? normalizedState.LineIds
                : ZalreLia.Speech.AlternativeText.ScriptDocumentState.NormalizeIds(null, matcher.Lines.Count);
        // During an order preview the document is never counted as the same, so loading always
        // rebuilds the lines and ends the preview.
        var sameDocument = !scriptOrderPreview && ScriptLines.Select(line => line.Id).SequenceEqual(ids) && ScriptLines.Select(line => line.Text).SequenceEqual(matcher.Lines);
        if (!sameDocument && !CanReplaceScript)
        {
            Error = "台本の送出を確認中です。反映を確認してから台本を変更してください。";
            return;
        }
        scriptOrderPreview = false;
        scriptAvatarChoices = new ZalreLia.Speech.AlternativeText.ScriptAvatarAsset[] { new() { Id = "", Name = "設定に従う" }, new() { Id = "none", Name = "なし" } }
            .Concat(ZalreLia.Speech.AlternativeText.ScriptAvatarAsset.CloneCatalog(state.AvatarAssets)).ToArray();
        Notify(nameof(ScriptAvatarChoices));
        var existing = ScriptLines.ToDictionary(line => line.Id, StringComparer.Ordinal);
        var selection = SelectedScriptLine?.Id;
        scriptTranslationEnabled = state.IncludeTranslation;
        mixerSpeakerAssignments = ZalreLia.Speech.AlternativeText.ScriptDocumentState.CopyMixerSpeakerAssignments(state.MixerSpeakerAssignments);
        UseScriptSpeakerNamesInMixer = state.UseScriptSpeakerNamesInMixer;
        Notify(nameof(ScriptTranslationEnabled));
        // Retired batches can no longer be sent; if one is published later its lines are marked
        // sent, but the match position does not move.
        if (!sameDocument)
        {
            Interlocked.Increment(ref routingVersion);
            foreach (var batch in scriptBatches.Values)
            {
                batch.Retired = true;
                if (!batch.Row.IsPublished)
                {
                    batch.Row.Error = "台本が変更されたため、この送出候補は無効です。台本から選択し直してください。";
                }
            }
        }
        var lines = new List<SubtitleScriptLine>();
        for (var index = 0; index < matcher.Lines.Count; index++)
        {
            // Existing line objects are reused by id, so sent state carries over to the new
            // document.
            if (!existing.TryGetValue(ids[index], out var line))
            {
                line = new(index, matcher.Lines[index], matcher.IsSpeakable(index)) { Id = ids[index] };
            }
            line.Index = index;
            line.Text = matcher.Lines[index];
            line.IsSpeakable = matcher.IsSpeakable(index);
            // Values come from parallel lists by index; a short or missing list gives the default.
            // An unknown avatar id becomes the empty choice, and an asset is kept only when it has
            // image data.
            var avatar = state.LineAvatarIds is not null && index < state.LineAvatarIds.Count ? state.LineAvatarIds[index] : "";
            var avatarAsset = scriptAvatarChoices.FirstOrDefault(asset => asset.Id == avatar);
            line.AvatarId = avatarAsset?.Id ?? "";
            line.AvatarAsset = avatarAsset?.PngData is null ? null : avatarAsset;
            var color = state.LineColors is not null && index < state.LineColors.Count ? state.LineColors[index] : null;
            // A color that does not normalise is dropped, so the line falls back to no color.
            line.ColorHex = ZalreLia.Speech.AlternativeText.ScriptLineColor.TryNormalize(color, out var normalized) ? normalized : null;
            line.SpeakerName = state.LineSpeakers is not null && index < state.LineSpeakers.Count ? state.LineSpeakers[index]?.Trim() ?? "" : "";
            line.TranslationText = state.LineTranslations is not null && index < state.LineTranslations.Count ? state.LineTranslations[index]?.Trim() ?? "" : "";
            line.SpeakerIcon = ZalreLia.Speech.AlternativeText.ScriptSpeakerPresentation.NormalizeIcon(state.LineSpeakerIcons is not null && index < state.LineSpeakerIcons.Count ? state.LineSpeakerIcons[index] : null);
            line.SpeakerDisplayMode = ZalreLia.Speech.AlternativeText.ScriptSpeakerPresentation.NormalizeMode(state.LineSpeakerDisplayModes is not null && index < state.LineSpeakerDisplayModes.Count ? state.LineSpeakerDisplayModes[index] : null);
            line.Notify();
            lines.Add(line);
        }
        playbackMatcher = matcher;
        if (!sameDocument)
        {
            ScriptLines.Clear();
            foreach (var line in lines)
            {
                ScriptLines.Add(line);
            }
            nextScriptIndex = 0;
            SkipDirections();
            // Selection tries the previously selected id, then the next line to match, then, in
            // preparation mode, the first line.
            SelectedScriptLine = ScriptLines.FirstOrDefault(line => line.Id == selection)
                ?? ScriptLines.ElementAtOrDefault(nextScriptIndex)
                ?? (IsScriptPreparationMode ? ScriptLines.FirstOrDefault() : null);
        }
        RefreshScriptState();
        Notify(nameof(ScriptSpeakerNames));
        Notify(nameof(SelectedScriptMixerDestination));
        NotifyScriptPresentationChanged();
    }
    /// <summary>
    /// Invalid colors return false; an unchanged color returns true without saving. The save
    /// callback gets line texts, not ids, plus the index, and the line changes only after a
    /// successful save.
    /// </summary>
    internal bool SetScriptLineColor(SubtitleScriptLine line, string color)
    {
        if (!active || line is null || !ScriptLines.Contains(line) || !ZalreLia.Speech.AlternativeText.ScriptLineColor.TryNormalize(color, out var normalized))
        {
            return false;
        }
        if (line.ColorHex == normalized)
        {
            return true;
        }
        try
        {
            if (saveScriptLineColor is not null
                && !saveScriptLineColor(ScriptLines.Select(item => item.Text).ToArray(), line.Index, normalized))
            {
                Error = ScriptColorSaveError;
                return false;
            }
        }
        catch (Exception)
        {
            Error = ScriptColorSaveError;
            return false;
        }
        line.ColorHex = normalized;
        NotifyScriptPresentationChanged();
        if (Error == ScriptColorSaveError)
        {
            Error = null;
        }
        return true;
    }
    /// <summary>
    /// Speaker names are trimmed and null becomes empty. With mixer routing on, script state is
    /// refreshed because routing follows the speaker.
    /// </summary>
    internal bool SetScriptLineSpeaker(SubtitleScriptLine line, string? speaker)
    {
        if (!active || line is null || !ScriptLines.Contains(line))
        {
            return false;
        }
        var normalized = speaker?.Trim() ?? string.Empty;
        if (line.SpeakerName == normalized)
        {
            return true;
        }
        try
        {
            if (saveScriptLineSpeaker is not null
                && !saveScriptLineSpeaker(ScriptLines.Select(item => item.Text).ToArray(), line.Index, normalized))
            {
                Error = "話者名を保存できませんでした。元の話者名を保持しています。";
                return false;
            }
        }
        catch (Exception)
        {
            Error = "話者名を保存できませんでした。元の話者名を保持しています。";
            return false;
        }
        line.SpeakerName = normalized;
        Notify(nameof(ScriptSpeakerNames));
        Notify(nameof(SelectedScriptMixerDestination));
        if (UsesMixerScriptInputs)
        {
            RefreshScriptState();
        }
        NotifyScriptPresentationChanged();
        if (Error == "話者名を保存できませんでした。元の話者名を保持しています。")
        {
            Error = null;
        }
        return true;
    }
    /// <summary>
    /// The id must be one of the current choices; null is treated as the empty choice. The asset is
    /// stored only when it has image data.
    /// </summary>
    internal bool SetScriptLineAvatar(SubtitleScriptLine line, string id)
    {
        if (!active || line is null || !ScriptLines.Contains(line))
        {
            return false;
        }
        id ??= "";
        var asset = scriptAvatarChoices.FirstOrDefault(item => item.Id == id);
        if (asset is null)
        {
            return false;
        }
        if (line.AvatarId == id)
        {
            return true;
        }
        try
        {
            if (saveScriptLineAvatar is not null
                && !saveScriptLineAvatar(ScriptLines.Select(item => item.Text).ToArray(), line.Index, id))
            {
                Error = "ユーザーアイコンを保存できませんでした。元の画像を保持しています。";
                return false;
            }
        }
        catch (Exception)
        {
            Error = "ユーザーアイコンを保存できませんでした。元の画像を保持しています。";
            return false;
        }
        line.AvatarId = id;
        line.AvatarAsset = asset.PngData is null ? null : asset;
        NotifyScriptPresentationChanged();
        if (Error == "ユーザーアイコンを保存できませんでした。元の画像を保持しています。")
        {
            Error = null;
        }
        return true;
    }
    /// <summary>
    /// Answers only for a script row that has been submitted or published, using the first line of
    /// its batch.
    /// </summary>
    internal bool TryGetScriptAvatar(int remarkId, string? uid, out string id, out ZalreLia.Speech.AlternativeText.ScriptAvatarAsset? asset)
    {
        asset = null;
        id = "";
        if (!active)
        {
            return false;
        }
        SubtitleEditorUtterance? row = null;
        if (remarkId > 0)
        {
            byRemark.TryGetValue(remarkId, out row);
        }
        if (row is null && !string.IsNullOrEmpty(uid))
        {
            byUid.TryGetValue(uid, out row);
        }
        if (row is null || !scriptBatches.TryGetValue(row, out var batch) || !row.IsPublished && !row.PublicationSubmitted)
        {
            return false;
        }
        id = batch.Lines[0].AvatarId;
        asset = batch.Lines[0].AvatarAsset;
        return true;
    }
    internal bool SetScriptLineSpeakerAppearance(SubtitleScriptLine line, string? icon, ZalreLia.Speech.AlternativeText.ScriptSpeakerDisplayMode mode)
    {
        if (!active || line is null || !ScriptLines.Contains(line) || !Enum.IsDefined(mode))
        {
            return false;
        }
        icon = ZalreLia.Speech.AlternativeText.ScriptSpeakerPresentation.NormalizeIcon(icon);
        if (line.SpeakerIcon == icon && line.SpeakerDisplayMode == mode)
        {
            return true;
        }
        try
        {
            if (saveScriptLineSpeakerAppearance is not null
                && !saveScriptLineSpeakerAppearance(ScriptLines.Select(item => item.Text).ToArray(), line.Index, icon, mode.ToString()))
            {
                Error = "話者の表示設定を保存できませんでした。元の設定を保持しています。";
                return false;
            }
        }
        catch (Exception)
        {
            Error = "話者の表示設定を保存できませんでした。元の設定を保持しています。";
            return false;
        }
        line.SpeakerIcon = icon;
        line.SpeakerDisplayMode = mode;
        NotifyScriptPresentationChanged();
        if (Error == "話者の表示設定を保存できませんでした。元の設定を保持しています。")
        {
            Error = null;
        }
        return true;
    }
    internal bool SetScriptLineTranslation(SubtitleScriptLine line, string? translation)
    {
        if (!active || line is null || !ScriptLines.Contains(line))
        {
            return false;
        }
        var normalized = translation?.Trim() ?? string.Empty;
        if (line.TranslationText == normalized)
        {
            return true;
        }
        try
        {
            if (saveScriptLineTranslation is not null
                && !saveScriptLineTranslation(ScriptLines.Select(item => item.Text).ToArray(), line.Index, normalized))
            {
                Error = "台本の翻訳を保存できませんでした。元の翻訳を保持しています。";
                return false;
            }
        }
        catch (Exception)
        {
            Error = "台本の翻訳を保存できませんでした。元の翻訳を保持しています。";
            return false;
        }
        line.TranslationText = normalized;
        NotifyScriptPresentationChanged();
        if (Error == "台本の翻訳を保存できませんでした。元の翻訳を保持しています。")
        {
            Error = null;
        }
        return true;
    }
    internal bool TryGetScriptPresentation(int remarkId, string? uid, out string? color, out string? speaker, out bool includeTranslation, out string? translation)
    {
        return TryGetScriptPresentation(remarkId, uid, out color, out speaker, out includeTranslation, out translation, out _, out _);
    }
    /// <summary>
    /// Defaults are a generic icon and the name display mode. Appearance comes from the batch's
    /// first line, while translations of all lines are joined with newlines, empty ones included.
    /// Example: translations "A" and "" give "A" followed by a newline.
    /// </summary>
    internal bool TryGetScriptPresentation(int remarkId, string? uid, out string? color, out string? speaker, out bool includeTranslation, out string? translation, out string icon, out ZalreLia.Speech.AlternativeText.ScriptSpeakerDisplayMode mode)
    {
        icon = "Account";
        mode = ZalreLia.Speech.AlternativeText.ScriptSpeakerDisplayMode.Name;
        color = speaker = translation = null;
        includeTranslation = false;
        if (!active)
        {
            return false;
        }
        SubtitleEditorUtterance? row = null;
        if (remarkId > 0)
        {
            byRemark.TryGetValue(remarkId, out row);
        }
        if (row is null && !string.IsNullOrEmpty(uid))
        {
            byUid.TryGetValue(uid, out row);
        }
        if (row is null || !scriptBatches.TryGetValue(row, out var batch) || !row.IsPublished && !row.PublicationSubmitted)
        {
            return false;
        }
        color = batch.Lines[0].ColorHex;
        speaker = batch.Lines[0].SpeakerName;
        icon = batch.Lines[0].SpeakerIcon;
        mode = batch.Lines[0].SpeakerDisplayMode;
        includeTranslation = ScriptTranslationEnabled;
        translation = string.Join(Environment.NewLine, batch.Lines.Select(line => line.TranslationText));
        return true;
    }
    /// <summary>
    /// Turns a recognised remark into a row, matching it to the script when allowed. A match is
    /// sent at once as a batch; anything else, or a match with an unsendable line, is held for
    /// review.
    /// </summary>
    internal void ProcessRecognition(SubtitlePendingRemark pending, SubtitlePublicationMode capturedMode, int capturedVersion, bool allowScriptMatch)
    {
        if (!active || pending is null || string.IsNullOrWhiteSpace(pending.Uid) || byUid.ContainsKey(pending.Uid))
        {
            return;
        }
        // Auto-matching needs script performance mode, no order preview, auto-advance, no active
        // batch, a loaded matcher, and a mode and routing version unchanged since the remark was
        // captured.
        if (allowScriptMatch && capturedMode == SubtitlePublicationMode.Script && IsScriptMode && capturedVersion == RoutingVersion && !IsScriptPreparationMode && !scriptOrderPreview
            && AutoAdvanceEnabled && activeScriptBatch is null && playbackMatcher is not null)
        {
            // Only unsent lines qualify. With mixer routing, a line's speaker must also map to the
            // same slot the speech came from.
            var match = playbackMatcher.Match(pending.Text, nextScriptIndex,
                index => !ScriptLines[index].IsSent && (!UsesMixerScriptInputs
                    || (pending.MixerInputSlot is not null && GetScriptMixerInput(ScriptLines[index])?.Slot == pending.MixerInputSlot)),
                UsesMixerScriptInputs ? (first, next) => CanCombineMixerLines(ScriptLines[first], ScriptLines[next])
                    && ScriptLines.Skip(first + 1).Take(next - first - 1).All(line => !line.IsSpeakable || line.IsSent) : null);
            if (match is { Indices.Count: > 0 })
            {
                var lines = match.Indices.Select(index => ScriptLines[index]).ToArray();
                if (lines.All(line => line.CanSend))
                {
                    // The row shows the matched script text, not the recognised words. AddPending
                    // returns a row here because the uid was checked above.
                    var row = AddPending(pending with { Text = match.FindText });
                    RegisterScriptBatch(row!, lines);
                    Apply(row!);
                    return;
                }
            }
        }
        AddPending(pending);
    }
    /// <summary>
    /// Sends the selected line by hand. An unsent single-line batch for that line is reused and
    /// marked manual, so no second row appears; otherwise a new held remark is made with a fresh
    /// uid and the speaker as user name.
    /// </summary>
    public void SendSelectedScript()
    {
        if (!CanSendSelectedScript)
        {
            return;
        }
        var line = SelectedScriptLine!;
        var batch = scriptBatches.Values.FirstOrDefault(batch => !batch.Retired && !batch.Row.IsPublished && (!UsesMixerScriptInputs || batch.Manual)
            && !batch.Row.PublicationSubmitted && batch.Lines.Length == 1 && ReferenceEquals(batch.Lines[0], line) && Rows.Contains(batch.Row));
        if (batch is not null)
        {
            batch.Manual = true;
            Apply(batch.Row);
            return;
        }
        var pending = new SubtitlePendingRemark(Guid.NewGuid().ToString("N"), line.Text, null, 0, DateTime.Now, line.SpeakerName, line.SpeakerName, [], "");
        var row = AddPending(pending)!;
        RegisterScriptBatch(row, [ line ], true);
        Apply(row);
    }
    /// <summary>
    /// Replaces any batch registered for the row; the row is marked as a script submission, so it
    /// no longer counts as reviewed speech.
    /// </summary>
    private void RegisterScriptBatch(SubtitleEditorUtterance row, SubtitleScriptLine[] lines, bool manual = false)
    {
        row.IsScriptSubmission = true;
        scriptBatches[row] = new() { Row = row, Lines = lines, Manual = manual };
    }
    /// <summary>
    /// Lets rows that are not script rows, or are already published, pass. Script rows are blocked
    /// when retired, outside performance mode, during preview, already submitted, or while another
    /// batch is active; automatic batches are also blocked once any line was sent. On success the
    /// batch becomes active.
    /// </summary>
    private bool PrepareScriptApply(SubtitleEditorUtterance row)
    {
        if (row.IsPublished || !scriptBatches.TryGetValue(row, out var batch))
        {
            return true;
        }
        if (batch.Retired || !IsScriptMode || IsScriptPreparationMode || scriptOrderPreview || row.PublicationSubmitted || (!batch.Manual && batch.Lines.Any(line => line.IsSent)) || activeScriptBatch is not null)
        {
            return false;
        }
        if (UsesMixerScriptInputs)
        {
            var input = GetScriptMixerInput(batch.Lines[0]);
            if (!CanRouteMixerBatch(batch, input))
            {
                return false;
            }
            batch.MixerInputSlot = input!.Slot;
            // With mixer routing the slot is fixed now, and the row shows either the script
            // speaker or the input's name.
            var speaker = ZalreLia.Speech.AlternativeText.ScriptSpeakerPresentation.UseScriptNameForMixer(UseScriptSpeakerNamesInMixer, input.SpeakerName)
                ? batch.Lines[0].SpeakerName
                : input.SpeakerName;
            row.SetScriptSpeaker(speaker);
        }
        else
        {
            row.SetScriptSpeaker(batch.Lines[0].SpeakerName);
        }
        activeScriptBatch = batch;
        Interlocked.Increment(ref routingVersion);
        RefreshScriptState();
        return true;
    }
    /// <summary>
    /// Ends the active batch only when the send did not get through: not busy and not submitted.
    /// Accepted or failed script sends stay active until publication is observed.
    /// </summary>
    private void CompleteScriptApply(SubtitleEditorUtterance row)
    {
        if (!scriptBatches.ContainsKey(row))
        {
            return;
        }
        if (!row.IsBusy && !row.PublicationSubmitted && ReferenceEquals(activeScriptBatch?.Row, row))
        {
            activeScriptBatch = null;
        }
        RefreshScriptState();
        row.Notify();
    }
    /// <summary>
    /// Runs once per batch. Its lines are marked sent, and for a current batch the match position
    /// moves past its last line, even backwards after a manual send of an earlier line. A manual
    /// send selects the next speakable line, which may already be sent.
    /// </summary>
    private void ObserveScriptPublication(SubtitleEditorUtterance row)
    {
        if (!scriptBatches.TryGetValue(row, out var batch) || !row.IsPublished || batch.Acknowledged)
        {
            return;
        }
        batch.Acknowledged = true;
        foreach (var line in batch.Lines)
        {
            line.IsSent = true;
        }
        if (!batch.Retired)
        {
            nextScriptIndex = batch.Lines.Max(line => line.Index) + 1;
            SkipDirections();
            var nextSelection = batch.Manual ? batch.Lines.Max(line => line.Index) + 1 : nextScriptIndex;
            while (nextSelection < ScriptLines.Count && !ScriptLines[nextSelection].IsSpeakable)
            {
                nextSelection++;
            }
            SelectedScriptLine = ScriptLines.FirstOrDefault(line => line.Index == nextSelection);
        }
        if (ReferenceEquals(activeScriptBatch, batch))
        {
            activeScriptBatch = null;
        }
        RefreshScriptState();
    }
    /// <summary>
    /// Saves the match position so a cancelled preview can restore it. While previewing, sends and
    /// auto-matching are blocked and the routing version is bumped.
    /// </summary>
    internal bool BeginScriptOrderPreview()
    {
        if (!active || !IsScriptMode || !IsScriptPreparationMode || !CanReplaceScript || scriptOrderPreview)
        {
            return false;
        }
        scriptOrderPreview = true;
        scriptOrderPreviewNext = nextScriptIndex;
        Interlocked.Increment(ref routingVersion);
        return true;
    }
    /// <summary>
    /// Moves a line by id and renumbers all lines, so Index always equals position during the
    /// preview.
    /// </summary>
    internal bool MoveScriptOrderPreview(string id, int target)
    {
        if (!scriptOrderPreview || !active || !IsScriptPreparationMode || !CanReplaceScript || target < 0 || target >= ScriptLines.Count)
        {
            return false;
        }
        var line = ScriptLines.FirstOrDefault(item => item.Id == id);
        if (line is null)
        {
            return false;
        }
        var source = ScriptLines.IndexOf(line);
        if (source == target)
        {
            return true;
        }
        ScriptLines.Move(source, target);
        for (var index = 0; index < ScriptLines.Count; index++)
        {
            ScriptLines[index].Index = index;
        }
        RefreshScriptState();
        return true;
    }
    /// <summary>
    /// Restores the saved order and match position only when restoreOrder has the same ids and
    /// count; otherwise the new order is kept with the current match position. Lines are renumbered
    /// either way.
    /// </summary>
    internal void EndScriptOrderPreview(IReadOnlyList<string>? restoreOrder = null)
    {
        if (!scriptOrderPreview)
        {
            return;
        }
        scriptOrderPreview = false;
        if (!active)
        {
            return;
        }
        if (restoreOrder is not null && restoreOrder.Count == ScriptLines.Count && new HashSet<string>(restoreOrder, StringComparer.Ordinal).SetEquals(ScriptLines.Select(line => line.Id)))
        {
            // Moves, from left to right, the line that belongs at each position into it, so
            // earlier positions are never disturbed again.
            for (var index = 0; index < restoreOrder.Count; index++)
            {
                if (ScriptLines[index].Id != restoreOrder[index])
                {
                    var source = ScriptLines.IndexOf(ScriptLines.First(line => line.Id == restoreOrder[index]));
                    if (source != index)
                    {
                        ScriptLines.Move(source, index);
                    }
                }
            }
            nextScriptIndex = scriptOrderPreviewNext;
        }
        for (var index = 0; index < ScriptLines.Count; index++)
        {
            ScriptLines[index].Index = index;
        }
        RefreshScriptState();
    }
    /// <summary>
    /// Moves the match position past direction lines and lines already sent.
    /// </summary>
    private void SkipDirections()
    {
        while (nextScriptIndex < ScriptLines.Count
            && (!ScriptLines[nextScriptIndex].IsSpeakable || ScriptLines[nextScriptIndex].IsSent))
        {
            nextScriptIndex++;
        }
    }
    /// <summary>
    /// Recomputes send permission for every batch row and the flags and state text of every line
    /// from current mode, preview, active batch and routing. The first matching state wins:
    /// direction, waiting, sent, no destination, skipped, then not sent.
    /// </summary>
    private void RefreshScriptState()
    {
        foreach (var batch in scriptBatches.Values)
        {
            batch.Row.ScriptSendAllowed = active && IsScriptMode && !scriptOrderPreview && !batch.Retired && activeScriptBatch is null && (batch.Manual || !batch.Lines.Any(line => line.IsSent))
                                          && (!UsesMixerScriptInputs || CanRouteMixerBatch(batch, GetScriptMixerInput(batch.Lines[0])));
            batch.Row.Notify();
        }
        foreach (var line in ScriptLines)
        {
            var sending = activeScriptBatch?.Lines.Contains(line) == true;
            line.IsNext = line.Index == nextScriptIndex;
            var routable = !UsesMixerScriptInputs || GetScriptMixerInput(line) is not null;
            line.CanSend = active && IsScriptMode && !scriptOrderPreview && line.IsSpeakable && routable && activeScriptBatch is null;
            line.StateDescription = !line.IsSpeakable ? "指示行"
                : sending ? "反映待ち"
                : line.IsSent ? "送出済み"
                : !routable ? "表示先未割り当て"
                : line.Index < nextScriptIndex ? "スキップ"
                : "未送出";
            line.Notify();
        }
        Notify(nameof(ScriptProgress));
        Notify(nameof(CanSendSelectedScript));
        Notify(nameof(CanReplaceScript));
    }
    /// <summary>
    /// Retired is set when a different script is loaded, Acknowledged once its publication has been
    /// handled, Manual for operator sends, and MixerInputSlot when the send is prepared.
    /// </summary>
    private sealed class ScriptSendBatch
    {
        internal SubtitleEditorUtterance Row = null!;
        internal SubtitleScriptLine[] Lines = null!;
        internal bool Retired;
        internal bool Acknowledged;
        internal bool Manual;
        internal int? MixerInputSlot;
    }
    internal bool UseScriptSpeakerNamesInMixer { get; private set; }
    public bool UsesMixerScriptInputs => scriptMixerInputs is not null;
    public bool UsesScriptSpeakerAppearance => !UsesMixerScriptInputs;
    internal IReadOnlyList<SubtitleScriptMixerInput> ScriptMixerInputs => scriptMixerInputs ?? [];
    /// <summary>
    /// Shows the mixer input number of the selected line's speaker, or the unassigned text.
    /// </summary>
    public string SelectedScriptMixerDestination => GetScriptMixerInput(SelectedScriptLine)?.Number ?? "未割り当て";
    /// <summary>
    /// Null and an empty list are different: both turning routing on or off and a changed input
    /// list count as a change, bumping the routing version and refreshing script state.
    /// </summary>
    internal void UpdateScriptMixerInputs(IReadOnlyList<SubtitleScriptMixerInput>? inputs)
    {
        if (UsesMixerScriptInputs == (inputs is not null) && ScriptMixerInputs.SequenceEqual(inputs ?? []))
        {
            return;
        }
        scriptMixerInputs = inputs;
        Interlocked.Increment(ref routingVersion);
        Notify(nameof(UsesMixerScriptInputs));
        Notify(nameof(UsesScriptSpeakerAppearance));
        Notify(nameof(ScriptSpeakerNames));
        Notify(nameof(SelectedScriptMixerDestination));
        RefreshScriptState();
    }
    /// <summary>
    /// Looks up the line's speaker slot and then the input with that slot; an unassigned speaker or
    /// a missing input gives null.
    /// </summary>
    private SubtitleScriptMixerInput? GetScriptMixerInput(SubtitleScriptLine? line)
    {
        return line is not null && mixerSpeakerAssignments.TryGetValue(line.SpeakerName, out var slot) && slot is not null
            ? ScriptMixerInputs.FirstOrDefault(input => input.Slot == slot.Value)
            : null;
    }
    /// <summary>
    /// Lines combine if they share a speaker, or if the mixer input's name is shown instead of
    /// script names, since then speaker differences do not show.
    /// </summary>
    private bool CanCombineMixerLines(SubtitleScriptLine first, SubtitleScriptLine next)
    {
        var firstInput = GetScriptMixerInput(first);
        return first.SpeakerName == next.SpeakerName
               || !ZalreLia.Speech.AlternativeText.ScriptSpeakerPresentation.UseScriptNameForMixer(UseScriptSpeakerNamesInMixer, firstInput?.SpeakerName);
    }
    /// <summary>
    /// Manual batches need only a destination. Automatic ones also need the recognised slot to
    /// equal the input's, and every line on that slot and combinable with the first.
    /// </summary>
    private bool CanRouteMixerBatch(ScriptSendBatch batch, SubtitleScriptMixerInput? input)
    {
        return input is not null
            && (batch.Manual || (batch.Row.Pending.MixerInputSlot == input.Slot
                && batch.Lines.All(line => GetScriptMixerInput(line)?.Slot == input.Slot && CanCombineMixerLines(batch.Lines[0], line))));
    }
    internal int? GetSubmittedScriptMixerSlot(SubtitleEditorUtterance row)
    {
        return scriptBatches.TryGetValue(row, out var batch) ? batch.MixerInputSlot : null;
    }
    /// <summary>
    /// Finds the row by remark id and then uid; the slot is known only for script rows whose send
    /// was prepared with mixer routing.
    /// </summary>
    internal int? GetPublishedScriptMixerSlot(int remarkId, string? uid)
    {
        SubtitleEditorUtterance? row = null;
        if (remarkId > 0)
        {
            byRemark.TryGetValue(remarkId, out row);
        }
        if (row is null && !string.IsNullOrEmpty(uid))
        {
            byUid.TryGetValue(uid, out row);
        }
        return row is null ? null : GetSubmittedScriptMixerSlot(row);
    }
}
