/*
 * Fills a translation-language combo box: a "None" entry (translation off) followed by every
 * language except the spoken one, each carrying its LangEnumes value in Tag. The legacy index is
 * the position the saved settings use: 0 for none, otherwise the language value plus one.
 */
using System.Windows.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;

namespace ZalreLia.UI.Shared;

internal static class TranslationLanguageComboBoxHelper
{
    internal static void Populate(ComboBox box, LangEnumes spokenLanguage, bool translationEnabled, LangEnumes selectedTranslationLanguage)
    {
        box.Items.Clear();
        box.Items.Add(new ComboBoxItem { Content = Properties.Resources.None });
        ComboBoxItem? selected = null;
        foreach (LangEnumes language in Enum.GetValues(typeof(LangEnumes)))
        {
            if (language == spokenLanguage) continue;
            var item = new ComboBoxItem { Content = DisplayName(language), Tag = language };
            box.Items.Add(item);
            if (translationEnabled && language == selectedTranslationLanguage) selected = item;
        }
        // A target equal to the spoken language is not listed, so translation reads as off.
        box.SelectedItem = selected ?? box.Items[0];
    }

    internal static LangEnumes? GetSelectedLanguage(ComboBox box)
        => (box.SelectedItem as ComboBoxItem)?.Tag is LangEnumes language ? language : null;

    internal static int GetLegacySelectionIndex(ComboBox box)
        => GetSelectedLanguage(box) is LangEnumes language ? (int)language + 1 : 0;

    /// <summary>
    /// Same resource key as the spoken-language list: the socket code with its first letter in
    /// upper case.
    /// </summary>
    private static string DisplayName(LangEnumes language)
    {
        string code = language.GetSocketLang();
        string key = char.ToUpper(code[0]) + code.Substring(1);
        return Properties.Resources.ResourceManager.GetString(key) ?? language.GetLangName();
    }
}
