/*
 * The language choices of a mixer input and how an input's own choice resolves against the common
 * recognition settings. Null means "follow the common setting"; for translation -1 means "no
 * translation"; other values are LangEnumes numbers.
 */
using ZalreLia.Enumes;
using ZalreLia.Extensions;

namespace ZalreLia.Audio.Mixer;

/// <summary>Shown through Name (ToString), stored through Value.</summary>
internal sealed record MixerLanguageChoice(int? Value, string Name)
{
    public override string ToString() => Name;
}

internal static class MixerLanguageCatalog
{
    internal const string Common = "共通設定";
    internal const string NoTranslation = "翻訳しない";

    /// <summary>
    /// The common entry comes first, so index 0 is the fallback for an unknown saved value;
    /// translation adds the no-translation entry before the languages.
    /// </summary>
    internal static MixerLanguageChoice[] Choices(bool translation)
    {
        var choices = new List<MixerLanguageChoice> { new(null, Common) };
        if (translation) choices.Add(new(-1, NoTranslation));
        foreach (LangEnumes language in Enum.GetValues(typeof(LangEnumes)))
            choices.Add(new((int)language, language.GetLangName()));
        return choices.ToArray();
    }

    /// <summary>The input's recognition language, or the common one when it follows it.</summary>
    internal static int Source(MixerInput? input, int commonLanguage)
        => input?.RecognitionLanguage ?? commonLanguage;

    /// <summary>
    /// The input's translation target, or null for none: -1 turns translation off for this input,
    /// and a following input takes the common target only while translation is enabled.
    /// </summary>
    internal static int? Target(MixerInput? input, bool translationEnabled, int translationLanguage)
        => input?.TranslationLanguage switch
        {
            -1 => null,
            int language => language,
            null => translationEnabled ? translationLanguage : null
        };
}
