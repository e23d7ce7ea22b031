/*
 * Holds the fixed choices for how a script speaker is shown on screen (name, icon, or both) and
 * which Material icon is used. It also maps stored or unknown setting strings back onto those
 * fixed choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreLia.Speech.AlternativeText;

/// <summary>台本話者の表示種別。</summary>
public enum ScriptSpeakerDisplayMode { Name, NameAndIcon, Icon }

/// <summary>設定 UI に表示するアイコンの固定候補。IconId へ保存する値と対で扱う。</summary>
public sealed class ScriptSpeakerIconOption
{
    internal ScriptSpeakerIconOption(string id, string label)
    {
        Id = id; Label = label;
    }

    /// <summary>保存される Material アイコン名。"None" はアイコンなし。</summary>
    public string Id { get; }
    /// <summary>
    /// "None" still gives the icon control a valid kind, "Account", while IconVisibility collapses
    /// it. The control therefore never receives an unknown icon name.
    /// </summary>
    public string Kind => Id == "None" ? "Account" : Id;
    public string IconVisibility => Id == "None" ? "Collapsed" : "Visible";
    public string Label { get; }
}

/// <summary>設定 UI に表示する表示種別の候補。</summary>
public sealed class ScriptSpeakerDisplayOption
{
    internal ScriptSpeakerDisplayOption(ScriptSpeakerDisplayMode value, string label)
    {
        Value = value;
        Label = label;
    }

    public ScriptSpeakerDisplayMode Value { get; }
    public string Label { get; }
}

/// <summary>
/// 画面に表示する話者アイコン、表示種別、表示名の優先度を決める共有ロジック。
/// </summary>
public static class ScriptSpeakerPresentation
{
    /// <summary>
    /// The Id values here are the only icon ids NormalizeIcon keeps; any other stored value falls
    /// back to "Account".
    /// </summary>
    public static IReadOnlyList<ScriptSpeakerIconOption> Icons { get; } = Array.AsReadOnly(new[]
    {
        new ScriptSpeakerIconOption("None", "なし"),
        new ScriptSpeakerIconOption("Account", "人物"),
        new ScriptSpeakerIconOption("AccountTie", "スーツの人物"),
        new ScriptSpeakerIconOption("AccountGroup", "グループ"),
        new ScriptSpeakerIconOption("Microphone", "マイク"),
        new ScriptSpeakerIconOption("CommentTextOutline", "吹き出し"),
        new ScriptSpeakerIconOption("InformationOutline", "案内"),
        new ScriptSpeakerIconOption("StarOutline", "星")
    });
    public static IReadOnlyList<ScriptSpeakerDisplayOption> Modes { get; } = Array.AsReadOnly(new[]
    {
        new ScriptSpeakerDisplayOption(ScriptSpeakerDisplayMode.Name, "話者名"),
        new ScriptSpeakerDisplayOption(ScriptSpeakerDisplayMode.NameAndIcon, "話者名＋アイコン"),
        new ScriptSpeakerDisplayOption(ScriptSpeakerDisplayMode.Icon, "アイコン")
    });

    /// <summary>
    /// "None" is in the list, so a saved choice of no icon survives normalisation. Null or unknown
    /// ids become "Account".
    /// </summary>
    public static string NormalizeIcon(string id) => Icons.Any(option => option.Id == id) ? id : "Account";

    /// <summary>
    /// 台本名を優先する場合、またはマイク側の話者名が空の場合に台本スロット名を使う。
    /// </summary>
    internal static bool UseScriptNameForMixer(
        bool prefersScriptName,
        string mixerSpeakerName)
    {
        // Example: prefersScriptName false with a mixer name of "  " still returns true, so the
        // script slot name is used.
        return prefersScriptName || string.IsNullOrWhiteSpace(mixerSpeakerName);
    }

    /// <summary>
    /// TryParse also accepts numeric strings such as "7" that name no member, so IsDefined is
    /// needed. Those strings, and null or unparsable values, all fall back to Name.
    /// </summary>
    public static ScriptSpeakerDisplayMode NormalizeMode(string value)
        => Enum.TryParse(value, out ScriptSpeakerDisplayMode mode) && Enum.IsDefined(typeof(ScriptSpeakerDisplayMode), mode)
            ? mode
            : ScriptSpeakerDisplayMode.Name;
}
