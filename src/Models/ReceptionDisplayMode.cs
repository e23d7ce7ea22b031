/*
 * Sets the reception board layout: normal, or translation mirrored or shown alone, and both
 * translation layouts can add a source-text footer.
 */
namespace ZalreLia.Models;

/// <summary>
/// 受付ボードの表示方式を表す。
/// </summary>
public enum ReceptionDisplayMode
{
    Normal,
    MirrorTranslation,
    TranslationOnly,
    TranslationWithSourceFooter,
    MirrorTranslationWithSourceFooter
}
