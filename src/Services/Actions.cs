/*
 * Outcomes of the re-consent prompt; Unknown comes first, so it is the enum's default value.
 */
namespace ZalreLia.Services;

/// <summary>
/// 利用規約再同意ダイアログの結果。呼び出し側での switch を簡潔にする。
/// </summary>
public enum Actions
{
    Unknown,

    /// <summary>全ての必要な規約に同意した状態（再同意済み / 元から充足）で進行する</summary>
    Continue,

    /// <summary>同意しない / 閉じる</summary>
    Cancel,

    /// <summary>契約手続きへ誘導する</summary>
    Subscribe,
}
