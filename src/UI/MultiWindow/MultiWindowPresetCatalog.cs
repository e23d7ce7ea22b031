/*
 * Adds a preset unless ten non-null, non-deleted presets exist; returns the new count, the added
 * item's one-based position, or -1 when full.
 */
using System.Collections.Generic;
using System.Linq;
using ZalreLia.Models;

namespace ZalreLia.UI.MultiWindow;

internal static class MultiWindowPresetCatalog
{
    internal const int MaximumPresetCount = 10;

    internal static int TryAdd(IList<SecondaryPanelSetting> presets, SecondaryPanelSetting profile)
    {
        if (presets.Count(item => item != null && !item.IsDeleted) >= MaximumPresetCount)
        {
            return -1;
        }
        presets.Add(profile);
        return presets.Count;
    }
}
