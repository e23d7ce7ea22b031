/*
 * Groups recognition test failures. None is the zero value and marks no failure.
 */
namespace ZalreLia.Services.Networking;

/// <summary>
/// 認識テストの失敗区分を表す。
/// </summary>
internal enum RecognitionTestFailure
{
    None,
    Timeout,
    NoResult,
    Authentication,
    Connection,
    Server
}
