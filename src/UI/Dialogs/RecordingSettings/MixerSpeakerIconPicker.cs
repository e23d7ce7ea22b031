/*
 * Speaker icon choice of a mixer input: an image file or one of the built-in symbols. Returns
 * Base64 PNG, or the current value when nothing was chosen.
 */
using System.Windows;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

internal static class MixerSpeakerIconPicker
{
    internal static string? Pick(Window? owner, string? current) => MixerBuiltInIconPicker.Show(owner, current, allowFile: true);
}
