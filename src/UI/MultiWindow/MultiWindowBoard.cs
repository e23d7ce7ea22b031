/*
 * Pairs each caption window's index and settings with its panel, if one exists, and derives the
 * window's display name and visibility from them.
 */
using System.Windows;
using ZalreLia.Audio.Capture;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.UI.MultiWindow;
using WinForms = System.Windows.Forms;

namespace ZalreLia.UI.MultiWindow;

/// <summary>Pairs a window's index and settings with its panel, if one exists.</summary>
internal sealed record MultiWindowBoard(int Index, SecondaryPanelSetting Settings, PanelStream? Panel)
{
    /// <summary>
    /// A blank or whitespace name falls back to Main for index 0 and to Additional plus the index
    /// for others. For example, index 2 gives Additional, a space, then 2.
    /// </summary>
    internal string Name => !string.IsNullOrWhiteSpace(Settings.Name) ? Settings.Name
        : Index == 0 ? MultiWindowText.Main
        : MultiWindowText.Additional + " " + Index;
    /// <summary>
    /// This is false when there is no panel, or when the panel is hidden or closed.
    /// </summary>
    internal bool Visible => Panel?.IsVisible == true && !Panel.IsClosed;
}
