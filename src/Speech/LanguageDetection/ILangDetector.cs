/*
 * Detects the language of raw text and returns it as a string.
 */
namespace ZalreLia.Speech.LanguageDetection;

public interface ILangDetector
{
    string GetLang(string rawText);
}
