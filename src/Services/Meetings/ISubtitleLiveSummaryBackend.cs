/*
 * Builds a live subtitle summary from sources and the previous summary, awaits onTextDelta as text
 * arrives, and returns the final text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalreLia.Services.Meetings;

/// <summary>
/// 字幕のライブ要約を逐次生成する。
/// </summary>
internal interface ISubtitleLiveSummaryBackend
{
    Task<string> GenerateLiveAsync(
        IReadOnlyList<SubtitleEditorSource> sources,
        string previousSummary,
        Func<string, Task> onTextDelta,
        CancellationToken token);
}
