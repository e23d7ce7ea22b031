/*
 * Makes the current board reload its dictionary after the user edits the dictionary.
 */
namespace ZalreLia.UI.Shared;

/// <summary>
/// ユーザー辞書編集結果を現在の文字起こしボードへ反映する。
/// </summary>
internal interface ITranscriptionBoardDictionaryTarget
{
    void ReloadDictionary();
}
