/*
 * Backs the subtitle editor: Apply writes edited text to an utterance row, DisplaySummary shows
 * summary text, and GenerateAsync builds a summary from sources and can be cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalreLia.Services.Meetings;

/// <summary>
/// 字幕編集の反映と要約生成を提供する。
/// </summary>
internal interface ISubtitleEditorBackend
{
    bool Apply(SubtitleEditorUtterance row, string text);
    bool DisplaySummary(SubtitleEditorSummary summary, string text);
    Task<string> GenerateAsync(IReadOnlyList<SubtitleEditorSource> sources, CancellationToken token);
}
