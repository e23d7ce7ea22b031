/*
 * Lists the recognition test stages: connecting, sending and waiting, with Connecting as the zero
 * default.
 */
namespace ZalreLia.Services.Networking;

/// <summary>
/// 認識テストの進行段階を表す。
/// </summary>
internal enum RecognitionTestStage
{
    Connecting,
    Sending,
    Waiting
}
