/*
 * Holds one row of a subtitle script for data binding. Each row has its text, its speaker name, an
 * avatar, a translation and its send state. Setters run only inside the assembly and raise change
 * notifications through Notify. When a setter changes a value that other properties are computed
 * from, it also notifies those computed properties, so bound visibility strings refresh without
 * any caller doing extra work.
 */
using System;
using ZalreLia.Speech.AlternativeText;

namespace ZalreLia.Services.Meetings;

internal sealed class SubtitleScriptLine : SubtitleEditorObservable
{
    /// <summary>
    /// A fresh GUID in "N" format (32 hex digits, no hyphens) gives every row its own identity,
    /// independent of Index, which the setter can change.
    /// </summary>
    internal string Id { get; set; } = Guid.NewGuid().ToString("N");
    private string speakerName = string.Empty;
    private string translationText = string.Empty;
    private string avatarId = string.Empty;
    private string speakerIcon = "Account";
    /// <summary>
    /// This starts as null, unlike the string fields above it, which start empty.
    /// </summary>
    private string colorHex;
    private ScriptAvatarAsset avatarAsset;
    private ScriptSpeakerDisplayMode speakerDisplayMode;

    internal SubtitleScriptLine(int index, string text, bool speakable)
    {
        Index = index;
        Text = text;
        IsSpeakable = speakable;
    }

    internal int Index { get; set; }
    internal bool IsSpeakable { get; set; }
    /// <summary>
    /// This is the one-based row number for display, so Index 0 shows as 1.
    /// </summary>
    public int Number => Index + 1;
    public string Text { get; internal set; }
    public string ColorHex
    {
        get => colorHex;
        internal set
        {
            // Each setter returns early on an equal value, so writing the same value again raises
            // no notifications.
            if (colorHex == value)
                return;
            colorHex = value;
            Notify(nameof(ColorHex));
        }
    }
    public string SpeakerName
    {
        get => speakerName;
        internal set
        {
            if (speakerName == value)
                return;
            speakerName = value;
            Notify(nameof(SpeakerName));
            // The label's visibility depends on whether the name is blank, so it is notified here
            // as well.
            Notify(nameof(SpeakerLabelVisibility));
        }
    }
    public string TranslationText
    {
        get => translationText;
        internal set
        {
            if (translationText == value)
                return;
            translationText = value;
            Notify(nameof(TranslationText));
        }
    }
    public string AvatarId
    {
        get => avatarId;
        internal set
        {
            if (avatarId == value)
                return;
            avatarId = value;
            Notify(nameof(AvatarId));
        }
    }
    public ScriptAvatarAsset AvatarAsset
    {
        get => avatarAsset;
        internal set
        {
            // Unlike the other setters, this one has no equality check, so every assignment
            // notifies AvatarAsset and HasUserAvatar.
            avatarAsset = value;
            Notify(nameof(AvatarAsset));
            Notify(nameof(HasUserAvatar));
        }
    }
    public bool HasUserAvatar => AvatarAsset is not null;
    public string SpeakerIcon
    {
        get => speakerIcon;
        internal set
        {
            if (speakerIcon == value)
                return;
            speakerIcon = value;
            Notify(nameof(SpeakerIcon));
            Notify(nameof(SpeakerIconKind));
            Notify(nameof(SpeakerIconVisibility));
            // All three icon-derived strings read SpeakerIcon, so every one of them is
            // re-notified.
            Notify(nameof(SpeakerLabelVisibility));
        }
    }
    public ScriptSpeakerDisplayMode SpeakerDisplayMode
    {
        get => speakerDisplayMode;
        internal set
        {
            if (speakerDisplayMode == value)
                return;
            speakerDisplayMode = value;
            Notify(nameof(SpeakerDisplayMode));
            Notify(nameof(SpeakerIconVisibility));
            Notify(nameof(SpeakerNameVisibility));
            Notify(nameof(SpeakerLabelVisibility));
        }
    }
    /// <summary>
    /// The value "None" turns the icon off, but the icon kind still falls back to "Account" so the
    /// bound glyph always has a valid value.
    /// </summary>
    public string SpeakerIconKind => SpeakerIcon == "None" ? "Account" : SpeakerIcon;
    /// <summary>
    /// The icon shows only when an icon is set and the mode is not Name.
    /// </summary>
    public string SpeakerIconVisibility =>
        SpeakerIcon != "None" && SpeakerDisplayMode != ScriptSpeakerDisplayMode.Name
            ? "Visible"
            : "Collapsed";
    public string SpeakerNameVisibility =>
        SpeakerDisplayMode == ScriptSpeakerDisplayMode.Icon ? "Collapsed" : "Visible";
    /// <summary>
    /// The label shows if the icon shows, or if the name shows and is not blank. For example, Icon
    /// mode with SpeakerIcon "None" collapses both the icon and the name, so the label collapses
    /// even when SpeakerName is set.
    /// </summary>
    public string SpeakerLabelVisibility =>
        SpeakerIconVisibility == "Visible" || (SpeakerNameVisibility == "Visible"
            && !string.IsNullOrWhiteSpace(SpeakerName))
                ? "Visible"
                : "Collapsed";
    public bool IsSent { get; internal set; }
    public bool IsNext { get; internal set; }
    public bool CanSend { get; internal set; }
    public string StateDescription { get; internal set; }
}
