/*
 * Sets how script speakers are shown: by name, by name with an icon, or by icon only.
 */
namespace ZalreLia.Speech.AlternativeText;

/// <summary>
/// 台本の話者表示方式を表す。
/// </summary>
public enum ScriptSpeakerDisplayMode
{
    Name,
    NameAndIcon,
    Icon
}
