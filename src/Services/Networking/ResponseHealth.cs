/*
 * Lists the server response states, from inactive and waiting through normal and slow to
 * interrupted. Inactive is the zero default.
 */
namespace ZalreLia.Services.Networking;

/// <summary>
/// サーバー応答状態を表す。
/// </summary>
internal enum ResponseHealth
{
    Inactive,
    /// <summary>
    /// 利用者が録音を始めた後、最初の認識結果を待つ正常な状態を表す。
    /// </summary>
    Waiting,
    Idle,
    Normal,
    Slow,
    Interrupted
}
