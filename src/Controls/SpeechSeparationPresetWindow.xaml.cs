/*
 * Hosts the preset editor in a popup window and makes sure at most one visible window serves the
 * current user and recording setting. Open reuses such a window, moving it under the new owner, or
 * creates one; a window whose editor has gone stale closes itself on activation.
 */
using System.Windows.Input;
using ZalreLia.Models;

namespace ZalreLia.Controls;

public partial class SpeechSeparationPresetWindow : CPopupWindowBase
{
    internal SpeechSeparationPresetEditor Editor { get; }

    internal static void Open(System.Windows.Window owner)
    {
        var setting = AppContext.Settings?.RecordingSetting;
        if (setting is null) return;
        // Only a visible window with a current editor is reused; stale ones are ignored and a new
        // window is opened.
        if (System.Windows.Application.Current.Windows.OfType<SpeechSeparationPresetWindow>()
            .FirstOrDefault(window => window.IsVisible && window.Editor.IsCurrent) is { } existing)
        {
            if (!ReferenceEquals(existing.Owner, owner))
            {
                existing.Owner = owner;
                // Copies the owner's Topmost so the popup is not hidden behind a topmost owner.
                existing.Topmost = owner?.Topmost ?? false;
            }
            existing.Activate();
            return;
        }
        new SpeechSeparationPresetWindow(setting) { Owner = owner, Topmost = owner?.Topmost ?? false }.Show();
    }

    public SpeechSeparationPresetWindow(RecordingSetting setting) : base(false)
    {
        InitializeComponent();
        Editor = new(setting);
        Editor.Header.MouseLeftButtonDown += DialogHeaderMouseLeftButtonDown;
        Editor.CloseRequested += (_, _) => Close();
        Content = Editor;
        // Detaching on close ends the editor's link to the observed setting.
        Closed += (_, _) => Editor.Detach();
        Activated += (_, _) =>
        {
            if (!Editor.IsCurrent) Close();
        };
        KeyDown += (_, e) =>
        {
            // Handles Escape that the editor did not mark as handled.
            if (e.Key == Key.Escape) Close();
        };
    }
}
