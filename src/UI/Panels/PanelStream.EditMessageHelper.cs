/*
 * Decides how an incoming edit to a displayed message affects its edit highlighting, then updates
 * the message's stored baseline to match. AnalyzeChange works out what changed by comparing old
 * and new content, while CreateKnownChange takes those facts from the caller. Both produce a
 * PanelStreamEditMessageChange, which ApplyEditBaseState consumes. A source-text change starts new
 * highlighting, a translation-only change keeps highlighting only on a message already marked
 * edited, and anything else clears the baseline.
 */
using System;
using ZalreLia.Models;

namespace ZalreLia.UI.Panels;

/// <summary>
/// 編集メッセージの変更状況を表す。
/// ソース文の変更と翻訳文の変更は分けて扱う。
/// </summary>
internal sealed class PanelStreamEditMessageChange
{
    /// <summary>
    /// 原文 Content が変わったか。
    /// </summary>
    public bool SourceContentChanged { get; set; }

    /// <summary>
    /// 翻訳文 TranslateContent が変わったか。
    /// </summary>
    public bool TranslationContentChanged { get; set; }

    /// <summary>
    /// 編集色を新規に付けるか。
    /// 原文が変わった場合のみ true。
    /// gpt による原文編集は除外する。
    /// </summary>
    public bool ShouldTrackEditColor { get; set; }

    /// <summary>
    /// 既存の編集色を維持するか。
    /// 翻訳文だけ変わった場合に使う。
    /// </summary>
    public bool KeepEditColor { get; set; }

    /// <summary>
    /// 編集済みとして扱うか。
    /// </summary>
    public bool ShouldMarkAsEdited => ShouldTrackEditColor || KeepEditColor;
}

internal static class PanelStreamEditMessageHelper
{
    /// <summary>
    /// 編集メッセージ受信時の変更内容を判定する。
    /// 原文変更は新規編集色、翻訳変更は既存編集色の維持として扱う。
    /// </summary>
    public static PanelStreamEditMessageChange AnalyzeChange(DisplayMessage? target, DisplayMessage? incoming, bool disableEditColor)
    {
        PanelStreamEditMessageChange change = new();

        // With either message missing, every flag stays false, so ApplyEditBaseState will later
        // clear the baseline.
        if (target == null || incoming == null)
        {
            return change;
        }

        // An empty incoming Content counts as no source change, so an update carrying only
        // translated text is not treated as the source being wiped.
        change.SourceContentChanged = !string.IsNullOrEmpty(incoming.Content)
                                      && !string.Equals(target.Content, incoming.Content, StringComparison.Ordinal);
        // Here the two changes are exclusive: when the source changed, the translation flag stays
        // false even if new translated text arrived with it.
        change.TranslationContentChanged = !change.SourceContentChanged
                                           && !string.IsNullOrEmpty(incoming.TranslateContent);

        // Highlighting starts only for a remark-flagged source change that is not isGptEdit, while
        // edit colouring is enabled.
        change.ShouldTrackEditColor = incoming.EditRemark
                                      && change.SourceContentChanged
                                      && !incoming.isGptEdit
                                      && !disableEditColor;

        // A translation-only change preserves colour only when the existing message's own
        // EditRemark is already set.
        change.KeepEditColor = change.TranslationContentChanged
                               && target.EditRemark;

        return change;
    }

    /// <summary>
    /// Uses the same rules as AnalyzeChange, but the caller supplies the flags. Both flags may
    /// therefore be true at once, and they are kept even when a message is null.
    /// </summary>
    public static PanelStreamEditMessageChange CreateKnownChange(
        DisplayMessage? target,
        DisplayMessage? incoming,
        bool sourceContentChanged,
        bool translationContentChanged,
        bool disableEditColor)
    {
        PanelStreamEditMessageChange change = new()
        {
            SourceContentChanged = sourceContentChanged,
            TranslationContentChanged = translationContentChanged
        };

        if (target == null || incoming == null)
        {
            return change;
        }

        change.ShouldTrackEditColor = incoming.EditRemark
                                      && sourceContentChanged
                                      && !incoming.isGptEdit
                                      && !disableEditColor;

        change.KeepEditColor = translationContentChanged
                               && target.EditRemark;

        return change;
    }

    /// <summary>
    /// 編集色判定の比較元を更新する。
    /// 新規編集色を付ける場合は、編集前の表示値を保存する。
    /// 既存編集色を維持する場合は、編集後の表示値を保存する。
    /// </summary>
    public static void ApplyEditBaseState(
        DisplayMessage? target,
        PanelStreamEditMessageChange? change)
    {
        if (target == null || change == null)
        {
            return;
        }

        // Saves the pre-edit display text as the comparison baseline; the second baseline is
        // always cleared here.
        if (change.ShouldTrackEditColor)
        {
            target.EditBaseValue = target.DisplayValue;
            target.EditBaseValueFirst = target.DisplayValueFirst;
            target.EditBaseValueSecond = null;
            return;
        }

        // When neither tracking nor keeping, the baseline is dropped. When keeping, the existing
        // baseline is left untouched.
        if (!change.KeepEditColor)
        {
            target.EditBaseValue = null;
            target.EditBaseValueFirst = null;
            target.EditBaseValueSecond = null;
        }
    }
}
