/*
 * Saves speech-separation options only while the caller still holds the live RecordingSetting. A
 * clone is written into a captured copy of all settings and that copy is saved. The live object
 * changes only after the save succeeds, so a failure returns false and leaves it untouched.
 */
using System;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;

namespace ZalreLia.Services.Settings;

internal static class SpeechSeparationSettingsService
{
    internal static bool Save(RecordingSetting expectedOwner, SpeechSeparationSettings value)
    {
        if (!ReferenceEquals(expectedOwner, AppContext.Settings?.RecordingSetting)) return false;
        try
        {
            var root = SettingsStore.Capture(AppContext.Settings!).Settings;
            root.RecordingSetting.SpeechSeparation = value.Clone();
            if (!SettingsStore.SaveCaptured(SettingsStore.Capture(root), false))
                return false;
            expectedOwner.SpeechSeparation = value.Clone();
            return true;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return false;
        }
    }
}
