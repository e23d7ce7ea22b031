/*
 * Models a spoken remark from recognition, through local editing, to publication on the caption
 * board, plus the summaries built from those remarks. Each utterance keeps an editable draft next
 * to the last published text. Observe reconciles the published text with the draft, and derived
 * flags decide which actions and labels the operator sees. Summaries hold SubtitleEditorSource
 * snapshots keyed by the utterance Key. The utterance's SummaryLinks list points back to them, so
 * the badge can compare a snapshot with the current draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreLia.Services.Meetings;

internal sealed class SubtitleEditorUtterance : SubtitleEditorObservable {
    private string draftText;
    private bool selected;
    private bool rangeEnd;
    private bool keywordNavigationTarget;

    internal bool ScriptSendAllowed { get; set; } = true;

    /// <summary>
    /// Key is a fresh Guid for every instance, so two utterances that share a Number stay distinct.
    /// </summary>
    internal SubtitleEditorUtterance(int number, SubtitlePendingRemark pending) {
        Number = number;
        Key = Guid.NewGuid();
        Pending = pending;
        draftText = pending.Text;
        SpokenAt = pending.SpokenAt;
        UserName = pending.UserName;
        Language = pending.Language;
    }

    public Guid Key { get; }
    public int Number { get; }
    internal DateTime? FirstSubmittedAt { get; set; }
    internal int FirstSubmissionNumber { get; set; }
    internal bool? SubmittedInSendOrder { get; set; }
    public string NumberLabel => "#" + Number;
    public string RangeLabel => $"#{Number}  {SpokenAt:HH:mm:ss}";
    public int? RemarkId { get; internal set; }
    public DateTime SpokenAt { get; internal set; }
    public string UserName { get; internal set; }
    public string Language { get; internal set; }
    internal SubtitlePendingRemark Pending { get; private set; }
    public bool IsRecognizing { get; internal set; }
    public bool CanSelect => !IsRecognizing || IsAwaitingFinal;
    internal bool IsAwaitingFinal { get; set; }
    internal bool ReceivesLocalRecognition { get; set; }
    public string PublishedText { get; internal set; }
    public bool IsPublished => RemarkId.HasValue;
    /// <summary>
    /// A null value is stored as empty. Revision goes up on every accepted change, so a stored
    /// Revision no longer matches the current one once the draft has been edited.
    /// </summary>
    public string DraftText {
        get => draftText;
        set {
            if (draftText == value) return;
            draftText = value ?? string.Empty;
            Revision++;
            Notify("");
        }
    }

    internal int Revision { get; private set; }
    public bool IsSelected {
        get => selected;
        internal set {
            if (selected != value) {
                selected = value;
                Notify("");
            }
        }
    }

    public bool IsRangeEnd {
        get => rangeEnd;
        internal set {
            if (rangeEnd != value) {
                rangeEnd = value;
                Notify(nameof(IsRangeEnd));
            }
        }
    }

    public bool IsBusy { get; internal set; }
    public bool IsHidden { get; internal set; }
    internal bool PublicationSubmitted { get; set; }
    internal bool IsScriptSubmission { get; set; }
    internal string ExpectedText { get; set; }
    internal DateTime OperationStarted { get; set; }
    public string Error { get; internal set; }

    /// <summary>
    /// Comparison is ordinal. Before publication PublishedText is unset, so any draft, even an
    /// empty one, counts as dirty.
    /// </summary>
    public bool IsDirty => !string.Equals(DraftText, PublishedText, StringComparison.Ordinal);

    /// <summary>
    /// An unpublished, visible, non-blank draft that is not busy can be applied. A published one
    /// needs an unpublished edit. An unpublished script submission also needs ScriptSendAllowed and
    /// must not have been submitted yet.
    /// </summary>
    public bool CanApply => !IsRecognizing && !IsBusy && !string.IsNullOrWhiteSpace(DraftText) &&
        (IsPublished ? IsDirty : !IsHidden) &&
        (!IsScriptSubmission || IsPublished || (ScriptSendAllowed && !PublicationSubmitted));

    public bool CanToggleVisibility => !IsRecognizing;
    public bool CanBatchSend => !IsPublished && !PublicationSubmitted && CanApply;
    public bool IsVisibleOnBoard => IsPublished && !IsHidden;

    /// <summary>
    /// Published or hidden items can be toggled as soon as recognition ends. Showing a pending item
    /// means publishing it, so the apply rules decide.
    /// </summary>
    public bool CanChangeBoardVisibility => IsPublished || IsHidden ? CanToggleVisibility : CanApply;

    public bool CanHidePending => !IsPublished && !IsHidden && !IsBusy && CanToggleVisibility;

    /// <summary>
    /// Four labels map to four states: visible, published but hidden, pending but hidden, and
    /// pending and visible.
    /// </summary>
    public string VisibilityDescription => IsVisibleOnBoard
        ? "発言を非表示"
        : IsPublished
            ? "発言を再表示"
            : IsHidden ? "確認待ちに戻す" : "ボードに表示";

    public string VisibilityToolTip => VisibilityDescription + " (Alt+H)";

    public bool IsAwaitingPublication => !IsPublished && !IsHidden && !IsRecognizing && !IsBusy;
    public bool ShowStateDescription => IsRecognizing || IsHidden || IsBusy || IsAwaitingPublication;
    /// <summary>
    /// Busy is checked before published, so an item waiting for an edit echo shows the timer even
    /// when already published.
    /// </summary>
    public string StateIcon => IsRecognizing ? "Microphone" : IsBusy ? "TimerSand" : IsPublished ? "CheckCircleOutline" : "TimerSand";

    /// <summary>
    /// Hidden is checked first, so a hidden item shows the hidden label even while recognition is
    /// still running.
    /// </summary>
    public string StateDescription {
        get => IsHidden
            ? "非表示"
            : IsRecognizing
                ? IsAwaitingFinal ? "確定待ち" : "発言中"
                : IsBusy
                    ? "反映待ち"
                    : IsPublished ? "字幕反映済み" : "確認待ち";
    }

    /// <summary>
    /// Background is derived from this flag, so its change is raised as well.
    /// </summary>
    public bool IsKeywordNavigationTarget {
        get => keywordNavigationTarget;
        internal set {
            if (keywordNavigationTarget == value) return;
            keywordNavigationTarget = value;
            Notify(nameof(IsKeywordNavigationTarget));
            Notify(nameof(Background));
        }
    }

    /// <summary>
    /// A keyword target colour takes priority over the selection colour.
    /// </summary>
    public string Background => IsKeywordNavigationTarget ? "#FFF8E6" : IsSelected ? "#EDF9F5" : "#FFFFFF";
    public bool HasSummary => SummaryLinks.Count > 0;
    internal List<SubtitleEditorSummary> SummaryLinks { get; } = new();

    /// <summary>
    /// Only the most recently linked summary is shown. The changed marker appears when that
    /// summary's snapshot of this utterance differs from the current draft. For example, a snapshot
    /// holding "A" against a draft of "B" adds the marker.
    /// </summary>
    public string SummaryBadge {
        get {
            if (!HasSummary) return string.Empty;
            var summary = SummaryLinks[^1];
            var changed = summary.Sources.Any(source => source.Key == Key && source.Text != DraftText);
            return $"要約済 #{summary.Number}" + (changed ? "（変更あり）" : string.Empty);
        }
    }

    internal void SetScriptSpeaker(string speaker) {
        // The record copy replaces both Speaker and UserName, so the pending data and the visible
        // name agree.
        Pending = Pending with { Speaker = speaker, UserName = speaker };
        UserName = speaker;
        Notify(nameof(UserName));
    }

    /// <summary>
    /// Setting DraftText here replaces any local edit with the final recognized text and also
    /// raises Revision.
    /// </summary>
    internal void CompleteRecognition(SubtitlePendingRemark pending) {
        Pending = pending;
        IsRecognizing = false;
        IsAwaitingFinal = false;
        UserName = pending.UserName;
        Language = pending.Language;
        SpokenAt = pending.SpokenAt;
        DraftText = pending.Text;
        Notify("");
    }

    /// <summary>
    /// IsDirty and the old PublishedText are read before PublishedText is replaced, because reading
    /// them afterwards would compare against the incoming text.
    /// </summary>
    internal void Observe(int remarkId, string text, string userName, string language, DateTime spokenAt) {
        var wasRecognizing = IsRecognizing;
        IsRecognizing = false;
        IsAwaitingFinal = false;
        var wasDirty = IsDirty;
        var previous = PublishedText;
        var expectedEcho = ExpectedText is not null && ExpectedText == text;
        RemarkId = remarkId;
        PublishedText = text;
        UserName = userName;
        Language = language;
        SpokenAt = spokenAt;
        // The draft takes the incoming text when recognition was running, when nothing was edited,
        // or when the draft equals the text being waited for.
        if (wasRecognizing || !wasDirty || DraftText == ExpectedText) DraftText = text;
        // Only an exact echo of ExpectedText clears the busy state. As an example, take published
        // "A" with draft "B" and an unexpected incoming "C". The draft stays "B", PublishedText
        // becomes "C" and the error is set.
        if (expectedEcho) {
            IsBusy = false;
            ExpectedText = null;
            Error = null;
        } else if (wasDirty && previous is not null && previous != text) {
            Error = "別の編集が届きました。入力中の内容を保持しています。";
        }
        Notify("");
    }
}

/// <summary>
/// An immutable copy of a source utterance at summary time. Revision records the draft revision
/// seen then.
/// </summary>
internal sealed record SubtitleEditorSource(
    Guid Key,
    int Number,
    string Text,
    string UserName,
    DateTime SpokenAt,
    int Revision);

internal sealed class SubtitleEditorSummary : SubtitleEditorObservable {
    private string text;

    internal IReadOnlyList<ZalreLia.Services.AI.LiveSummaryKeyword> Keywords { get; set; } = Array.Empty<ZalreLia.Services.AI.LiveSummaryKeyword>();

    /// <summary>
    /// CreatedAt uses local time. Uid is the Guid in "N" format, which is 32 hex digits with no
    /// hyphens.
    /// </summary>
    internal SubtitleEditorSummary(int number, string text,
        IReadOnlyList<SubtitleEditorSource> sources) {
        Number = number;
        this.text = text;
        Sources = sources;
        CreatedAt = DateTime.Now;
        Uid = Guid.NewGuid().ToString("N");
    }

    public int Number { get; }
    public string Title => "要約 #" + Number;
    public string Uid { get; }
    public DateTime CreatedAt { get; }
    public string SourceLabel => "元発言 " +
        SubtitleEditorSession.FormatNumbers(Sources.Select(source => source.Number));
    public IReadOnlyList<SubtitleEditorSource> Sources { get; private set; }

    /// <summary>
    /// Sources has no change notice of its own, so SourceLabel is raised here. The Text setter
    /// raises its own notice.
    /// </summary>
    internal void UpdateSnapshot(string value,
        IReadOnlyList<SubtitleEditorSource> sources) {
        Sources = sources;
        Text = value;
        Notify(nameof(SourceLabel));
    }

    /// <summary>
    /// Does nothing when the duplicate is not a source. After rekeying, GroupBy keeps the first
    /// entry for each key. Sources #3 (original) and #5 (duplicate) therefore collapse to one #3
    /// entry, which holds the original's snapshot text.
    /// </summary>
    internal void RemapSource(SubtitleEditorUtterance duplicate,
        SubtitleEditorUtterance original) {
        if (!Sources.Any(source => source.Key == duplicate.Key)) return;
        Sources = Sources.Select(source => source.Key == duplicate.Key
            ? source with { Key = original.Key, Number = original.Number }
            : source)
            .GroupBy(source => source.Key)
            .Select(group => group.First())
            .ToArray();
        // Keywords that pointed at the duplicate are retargeted to the original, so they still
        // match a source key.
        Keywords = Keywords.Select(keyword => keyword.SourceKey == duplicate.Key
            ? keyword with { SourceKey = original.Key }
            : keyword).ToArray();
        Notify(nameof(SourceLabel));
    }

    /// <summary>
    /// A null value is stored as empty.
    /// </summary>
    public string Text {
        get => text;
        set {
            if (text != value) {
                text = value ?? string.Empty;
                Notify();
            }
        }
    }

    public int? RemarkId { get; internal set; }
    internal bool IsDisplaying { get; set; }
    internal string ExpectedText { get; set; }
    internal DateTime DisplayStarted { get; set; }
    internal string DisplayedText { get; set; }
    internal string Language { get; set; }
}
