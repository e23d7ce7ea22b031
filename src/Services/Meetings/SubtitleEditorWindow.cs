/*
 * Supplies caption editing with an exception that carries a failure kind and an optional retry
 * delay, and with a record of a pending remark's text, timing, speaker and dictionary results. It
 * also provides a base class that raises property-change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZalreLia.Services.AI;
namespace ZalreLia.Services.Meetings;

internal sealed class SubtitleEditorOperationException(
    string message,
    MiniSummaryFailure failure = MiniSummaryFailure.None,
    TimeSpan? retryAfter = null) : Exception(message)
{
    internal MiniSummaryFailure Failure { get; } = failure;

    internal TimeSpan? RetryAfter { get; } = retryAfter;
}

internal sealed record SubtitlePendingRemark(
    string Uid,
    string Text,
    string Language,
    long Duration,
    DateTime SpokenAt,
    string Speaker,
    string UserName,
    IReadOnlyList<string> DictionaryResults,
    string StreamingDisplayId)
{
    /// <summary>
    /// Init-only and optional, so it stays null unless set in an object initializer.
    /// </summary>
    internal int? MixerInputSlot { get; init; }
}

#region Notice
internal abstract class SubtitleEditorObservable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Called from a property setter with no argument, CallerMemberName raises the event under that
    /// property's name.
    /// </summary>
    protected internal void Notify([CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
#endregion
