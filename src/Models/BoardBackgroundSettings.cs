/*
 * Holds the display board's background, sleep and clock options, with helpers that turn raw stored
 * values into usable ones. The recent media list is rebuilt from history plus the current and
 * sleep media paths, normalized and capped at 50 entries. The sleep helpers clamp the delay and
 * use the chosen sleep display to decide when to sleep and whether to clear messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalreLia.Enumes;

namespace ZalreLia.Models;

public sealed class BoardBackgroundSettings
{
    public const string DefaultClockFontFamily = "Segoe UI";
    public BoardBackgroundKind Kind { get; set; }
    public string MediaPath { get; set; } = string.Empty;
    public BoardMediaLayout MediaLayout { get; set; } = BoardMediaLayout.Fill;
    public string SleepMediaPath { get; set; } = string.Empty;
    public BoardMediaLayout SleepMediaLayout { get; set; } = BoardMediaLayout.Fill;
    public BoardSleepDisplay SleepDisplay { get; set; }
    public int SleepAfterSeconds { get; set; } = 60;
    public bool ClearMessagesOnSleep { get; set; }
    public string ClockFontFamily { get; set; } = DefaultClockFontFamily;
    public BoardClockProtection ClockProtection { get; set; } = BoardClockProtection.Move;
    public BoardClockTimeFormat ClockTimeFormat { get; set; }
    public BoardClockDateFormat ClockDateFormat { get; set; }
    public List<string> MediaHistory { get; set; } = new();

    // 履歴・現在の写真・スリープ時の写真から、完全修飾パスのみを重複なしで最大50件集める。
    internal List<string> GetMediaHistory()
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in MediaHistory ?? new List<string>()) Add(path);
        Add(MediaPath);
        Add(SleepMediaPath);
        return result;

        void Add(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return;
                path = Path.GetFullPath(path);
                // The path is marked seen even when the list is already full, so once 50 paths are
                // collected the current or sleep path may be left out.
                if (seen.Add(path) && result.Count < 50) result.Add(path);
            }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
            catch (PathTooLongException) { }
        }
    }
    internal void RememberMedia(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return;
        path = Path.GetFullPath(path);
        // Starting from the cleaned list also folds the current and sleep paths into history.
        // Example: with history [A, B] and MediaPath C, remembering B gives [B, A, C].
        var history = GetMediaHistory();
        history.RemoveAll(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
        history.Insert(0, path);
        if (history.Count > 50) history.RemoveRange(50, history.Count - 50);
        MediaHistory = history;
    }
    /// <summary>
    /// Example: 0 becomes 5 and 100000 becomes 86400, a one-day cap.
    /// </summary>
    internal int EffectiveSleepAfterSeconds => Math.Clamp(SleepAfterSeconds, 5, 86400);
    internal string EffectiveClockFontFamily => string.IsNullOrWhiteSpace(ClockFontFamily) ? DefaultClockFontFamily : ClockFontFamily;
    /// <summary>
    /// Any other sleep display never sleeps. With the default of 60 seconds, 59.9 seconds of
    /// inactivity returns false.
    /// </summary>
    internal bool ShouldSleep(TimeSpan inactivity) => SleepDisplay is BoardSleepDisplay.Clock or BoardSleepDisplay.ClearMessages or BoardSleepDisplay.Media && inactivity.TotalSeconds >= EffectiveSleepAfterSeconds;
    internal bool ShouldClearMessagesOnSleep => SleepDisplay == BoardSleepDisplay.ClearMessages || (ClearMessagesOnSleep && SleepDisplay is BoardSleepDisplay.Clock or BoardSleepDisplay.Media);
}
