/*
 * Shows the picker view as a modal dialog and returns the clicked card's mode. A card click
 * records the mode and sets DialogResult to close the dialog. The close and Dismiss buttons close
 * it without a result, which gives null.
 */
namespace ZalreLia.UI.Dialogs.RecordingSettings;

using System.Windows;
using ZalreLia.Audio.Mixer;
using ZalreLia.Controls;

/// <summary>半二重方式の対比図から方式を選ぶ</summary>
internal static class MixerCrosstalkPicker
{
    /// <summary>選ばなければ null</summary>
    internal static MixerCrosstalkMode? Pick(Window owner, MixerCrosstalkMode current)
    {
        var view = new MixerCrosstalkPickerView(current);
        var dialog = MixerDialogPresentation.Create(MixerCrosstalkPickerView.Heading, view, 700, 455);
        MixerCrosstalkMode? selected = null;
        view.ModeChosen += mode =>
        {
            selected = mode;
            dialog.DialogResult = true;
        };
        view.Close.Click += (_, _) => dialog.Close();
        view.Dismiss.Click += (_, _) => dialog.Close();
        // Focus starts on the current mode's card, or on the first card if none matched.
        dialog.Loaded += (_, _) => (view.CurrentButton ?? view.ModeButtons[0]).Focus();
        return MixerDialogPresentation.Show(dialog, owner, true) == true ? selected : null;
    }
}
