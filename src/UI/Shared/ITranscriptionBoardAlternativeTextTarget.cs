using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalreLia.UI.Shared;

/// <summary>
/// 文字起こしボード上のMeetingBoard固有状態を参照する。
/// </summary>
internal interface ITranscriptionBoardAlternativeTextTarget
{
    /// <summary>
    /// 既存の置き換えテキストを読み込み、本来の改行区切りを保った行一覧を返す。
    /// </summary>
    IReadOnlyList<string> LoadAlternativeText(string filePath);

    /// <summary>
    /// エディタの生文字列を保存し、成功後の一時変換状態を破棄する。
    /// </summary>
    Task SaveAlternativeTextAsync(IList<string> lines, string filePath);

    /// <summary>
    /// 置き換えテキスト削除後に一時変換状態を破棄する。
    /// </summary>
    void ResetAlternativeText();
}
