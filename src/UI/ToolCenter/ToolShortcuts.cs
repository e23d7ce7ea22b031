/*
 * The pinned Tool Center shortcuts (at most eight, in sidebar order), kept in
 * ToolCenterSetting.PinnedToolIds and saved through the host's callback after every change.
 * Reception and mixer used to be pinnable tools; they are modes now, so the constructor drops
 * their old pins once and records that in the Legacy*ShortcutMigrated flags.
 */
using ZalreLia.Models;

namespace ZalreLia.UI.ToolCenter;

public sealed class ToolShortcuts
{
    public const int Capacity = 8;
    private static readonly string[] Tools = { "editor", "graphic-recording", "service-response", "multi-window" };
    private readonly ToolCenterSetting setting;
    private readonly Action save;
    private readonly Action<Exception>? saveFailed;

    public ToolShortcuts(ToolCenterSetting setting, Action save, Action<Exception>? saveFailed)
    {
        this.setting = setting;
        this.save = save;
        this.saveFailed = saveFailed;
        setting.PinnedToolIds ??= new();
        bool changed = false;
        if (!setting.LegacyReceptionShortcutMigrated)
        {
            setting.PinnedToolIds.Remove("reception");
            setting.LegacyReceptionShortcutMigrated = changed = true;
        }
        if (!setting.LegacyMixerShortcutMigrated)
        {
            setting.PinnedToolIds.Remove("mixer");
            setting.LegacyMixerShortcutMigrated = changed = true;
        }
        // Unknown, repeated and surplus ids from an edited settings file are dropped.
        var valid = setting.PinnedToolIds.Where(IsAvailable).Distinct().Take(Capacity).ToList();
        if (!valid.SequenceEqual(setting.PinnedToolIds))
        {
            setting.PinnedToolIds = valid;
            changed = true;
        }
        if (changed) Save();
    }

    public event EventHandler? Changed;

    public IReadOnlyList<string> Ids => setting.PinnedToolIds;

    public bool Contains(string id) => setting.PinnedToolIds.Contains(id);

    /// <summary>
    /// False when the id cannot be pinned or all eight places are taken; an id already pinned
    /// counts as added.
    /// </summary>
    public bool Add(string id)
    {
        if (Contains(id)) return true;
        if (!IsAvailable(id) || setting.PinnedToolIds.Count >= Capacity) return false;
        setting.PinnedToolIds.Add(id);
        Commit();
        return true;
    }

    public void Remove(string id)
    {
        if (setting.PinnedToolIds.Remove(id)) Commit();
    }

    /// <summary>
    /// Moves a pinned id to the given position, clamped to the list; an unpinned id or a move to
    /// its own place changes nothing.
    /// </summary>
    public void Move(string id, int index)
    {
        int current = setting.PinnedToolIds.IndexOf(id);
        if (current < 0) return;
        index = Math.Clamp(index, 0, setting.PinnedToolIds.Count - 1);
        if (index == current) return;
        setting.PinnedToolIds.RemoveAt(current);
        setting.PinnedToolIds.Insert(index, id);
        Commit();
    }

    public static bool IsAvailable(string id) => Tools.Contains(id);

    /// <summary>
    /// Service response and speech separation work in every mode; the other tools need the
    /// standard or mixer mode.
    /// </summary>
    public static bool SupportsMode(string id, ApplicationStartupMode mode)
        => id is "service-response" or "speech-separation" || mode != ApplicationStartupMode.Reception;

    private void Commit()
    {
        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Save()
    {
        try
        {
            save();
        }
        catch (Exception ex) when (saveFailed != null)
        {
            saveFailed(ex);
        }
    }
}
