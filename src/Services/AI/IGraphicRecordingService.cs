using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalreLia.Services.AI;

/// <summary>
/// 議題と対応文を一括送信してグラフィックレコーディングを生成するサービスの境界を表す。
/// </summary>
internal interface IGraphicRecordingService
{
    /// <summary>
    /// グラフィックレコーディングを生成する。
    /// </summary>
    Task<GraphicRecordingImage> GenerateAsync(
        GraphicRecordingRequest request,
        IProgress<string> progress,
        CancellationToken cancellationToken);
}
