/*
 * Gives a caption from a mixer input that input's look on the board: speaker name and icon, text
 * size, font and colour, and the translation target of the input.
 */
using System.Windows.Media;
using ZalreLia.Models;
using ZalreLia.UI.Shared;

namespace ZalreLia.Audio.Mixer;

internal static class MixerMessageAppearance
{
    internal static void Apply(DisplayMessage message, MixerInput input, bool translationEnabled, int translationLanguage)
    {
        // A script speaker name, when the script supplies one for the mixer, stays in place.
        if (!message.UsesScriptSpeakerNameInMixer && !string.IsNullOrWhiteSpace(input.SpeakerName))
        {
            message.Label = input.SpeakerName;
            message.UserName = input.SpeakerName;
        }
        message.MixerSpeakerIcon = MixerSpeakerIcon.Decode(input.SpeakerIconPngBase64);
        message.MixerTextSize = input.TextSize;
        message.MixerTextFont = string.IsNullOrWhiteSpace(input.TextFont) ? null : new FontFamily(input.TextFont);
        message.MixerTextBrush = ParseBrush(input.TextColor);
        // The input's target decides whether and into which language this caption is translated.
        int? target = MixerLanguageCatalog.Target(input, translationEnabled, translationLanguage);
        message.DisplayIsTranslationEnable = target != null;
        if (target != null)
            message.DisplayTranslationLang = target;
    }

    /// <summary>
    /// A blank or unreadable colour gives no brush, so the board's own colour applies.
    /// </summary>
    private static Brush? ParseBrush(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
            return null;
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }
        catch (System.FormatException) { return null; }
        catch (System.NotSupportedException) { return null; }
    }
}
