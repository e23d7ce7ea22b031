/*
 * Repairs the display board section of a settings document (StreammingPanelProperties.Background)
 * before it is turned into objects. A board field holding a value its enum cannot take, such as a
 * name from another version or null, would make the whole settings file unreadable; such a field
 * takes the backup's value when that one is readable, and is otherwise dropped so its default
 * applies.
 */
using Newtonsoft.Json.Linq;
using ZalreLia.Models;

namespace ZalreLia.Infrastructure.Storage;

internal static class BoardSettingsRecovery
{
    private static readonly (string Name, Type Type)[] Fields =
    {
        (nameof(BoardBackgroundSettings.Kind), typeof(BoardBackgroundKind)),
        (nameof(BoardBackgroundSettings.MediaLayout), typeof(BoardMediaLayout)),
        (nameof(BoardBackgroundSettings.SleepMediaLayout), typeof(BoardMediaLayout)),
        (nameof(BoardBackgroundSettings.SleepDisplay), typeof(BoardSleepDisplay)),
        (nameof(BoardBackgroundSettings.ClockProtection), typeof(BoardClockProtection)),
        (nameof(BoardBackgroundSettings.ClockTimeFormat), typeof(BoardClockTimeFormat)),
        (nameof(BoardBackgroundSettings.ClockDateFormat), typeof(BoardClockDateFormat)),
    };

    private static JObject? Board(JObject? document) =>
        document?[nameof(SettingsRoot.StreammingPanelProperties)]?[nameof(StreammingPanelProperties.Background)] as JObject;

    internal static bool NeedsRecovery(JObject document) =>
        Board(document) is { } board && Fields.Any(field => board[field.Name] is { } value && !IsReadable(value, field.Type));

    /// <summary>
    /// Returns true when the document was changed.
    /// </summary>
    internal static bool Recover(JObject document, JObject? backup)
    {
        if (Board(document) is not { } board) return false;
        var source = Board(backup);
        var changed = false;
        foreach (var (name, type) in Fields)
        {
            if (board[name] is not { } value || IsReadable(value, type)) continue;
            if (source?[name] is { } saved && IsReadable(saved, type)) board[name] = saved.DeepClone();
            else board.Remove(name);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Numbers are read as they are; text must name a member.
    /// </summary>
    private static bool IsReadable(JToken value, Type type) => value.Type switch
    {
        JTokenType.Integer => true,
        JTokenType.String => Enum.TryParse(type, (string?)value, ignoreCase: true, out _),
        _ => false,
    };
}
