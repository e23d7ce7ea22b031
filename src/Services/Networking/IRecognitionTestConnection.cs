using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Obnoza;

namespace ZalreLia.Services.Networking;

/// <summary>
/// 認識テストのgRPCストリーム操作を提供する。
/// </summary>
internal interface IRecognitionTestConnection : System.IDisposable
{
    /// <summary>
    /// 音声データを書き込む。
    /// </summary>
    Task WriteAsync(byte[] pcm, CancellationToken token);

    /// <summary>
    /// ストリーム送信を完了する。
    /// </summary>
    Task CompleteAsync(CancellationToken token);

    /// <summary>
    /// 認識テストの応答を順次読み取る。
    /// </summary>
    IAsyncEnumerable<StreamResponse> ReadAsync(CancellationToken token);
}
