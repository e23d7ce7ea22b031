/*
 * Builds caption text and label icons for a display message from its original content, its machine
 * translation and per-message display overrides. Each nullable per-message setting falls back to
 * the global recording setting. A message with a script translation bypasses these settings: it
 * always counts as translated and never as translation-only. GetFirstValue and GetSecondValue give
 * the upper and lower caption lines, the emoji methods give their leading icons, and
 * GetTranslationContent gives a combined two-line text. Keyboard marks are removed for display,
 * and text that begins with the AI summary header has that header replaced by a detected language
 * code.
 */
using System;
using System.Windows.Controls;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.Speech.LanguageDetection;

namespace ZalreLia.Extensions
{
    public static class DisplayMessageEx
    {
        /// <summary>
        /// A script translation forces this to true. Otherwise the per-message override applies,
        /// then the global setting.
        /// </summary>
        public static bool GetIsTranslationEnableForDisplay(this DisplayMessage mess) => !mess.HasScriptTranslation
            ? mess.DisplayIsTranslationEnable ?? AppContext.Settings.RecordingSetting.IsTranslationEnable
            : true;

        /// <summary>
        /// A script translation forces this to false, so a script-translated message is never
        /// treated as translation-only.
        /// </summary>
        public static bool GetIsOnlyTranslateForDisplay(this DisplayMessage mess) => !mess.HasScriptTranslation
            ? mess.DisplayIsOnlyTranslate ?? AppContext.Settings.RecordingSetting.IsOnlyTranslate
            : false;

        public static bool GetIsAutoLangDetectForDisplay(this DisplayMessage mess) =>
            mess.DisplayIsAutoLangDetect ?? AppContext.Settings.RecordingSetting.IsAutoLangDetect;

        public static int GetTranslationLangForDisplay(this DisplayMessage mess) =>
            mess.DisplayTranslationLang ?? AppContext.Settings.RecordingSetting.TranslationLang;

        /// <summary>
        /// Without an override, flags are shown.
        /// </summary>
        public static bool GetIsLanguageFlagVisibleForDisplay(this DisplayMessage mess) =>
            mess.DisplayIsLanguageFlagVisible ?? true;

        /// <summary>
        /// The first matching case wins. A script translation gives the content plus that text.
        /// Translation-only with a ready translation gives the translation alone, and
        /// translation-only without one gives the source. With no translation, the result is the
        /// source. With auto-detect on, the source sits above the translation.
        /// </summary>
        public static string GetTranslationContent(this DisplayMessage mess)
        {
            if (mess.HasScriptTranslation)
            {
                return string.IsNullOrEmpty(mess.ScriptTranslationText)
                    ? mess.Content
                    : mess.Content + Environment.NewLine + mess.ScriptTranslationText;
            }

            var content = mess.Content;
            var contents = mess.TranslateContent;
            if (mess.GetIsOnlyTranslateForDisplay() && mess.IsTranslationDisplayReady && !string.IsNullOrEmpty(contents))
            {
                return contents;
            }
            if (mess.GetIsOnlyTranslateForDisplay())
            {
                return content;
            }

            if (string.IsNullOrEmpty(contents))
            {
                return content;
            }
            else if (mess.GetIsAutoLangDetectForDisplay())
            {
                return content + Environment.NewLine + contents;
            }
            else
            {
                return
                    EnumEx.GetSocketLang(mess.GetTranslationLangForDisplay())
                    == mess.RawLanguage
                    ? content + Environment.NewLine + content
                    : content + Environment.NewLine + contents;
            }
        }

        public static string GetFirstValue(this DisplayMessage mess)
        {
            if (mess.HasScriptTranslation)
            {
                return mess.Content;
            }
            // A hidden source empties the upper line before any translation setting is consulted.
            if (mess.DisplayIsSourceHidden)
            {
                return string.Empty;
            }

            var content = mess.Content;
            var contents = mess.TranslateContent;

            // The source is cleaned of keyboard marks and then has its summary header replaced,
            // producing the value every remaining branch returns.
            string first = CleanKeyboardEmoji(content);
            string second = CleanKeyboardEmoji(contents);

            var firstvalue = ChangeAiSummaryTitle(first);


            if (string.IsNullOrEmpty(contents))
            {
                return firstvalue;
            }

            if (!mess.GetIsTranslationEnableForDisplay())
            {
                return firstvalue;
            }

            // Translation-only with a ready translation leaves the upper line empty, so only the
            // lower line shows the translation.
            if (mess.GetIsOnlyTranslateForDisplay() && mess.IsTranslationDisplayReady && !string.IsNullOrEmpty(contents))
            {
                return "";
            }
            else if (mess.GetIsOnlyTranslateForDisplay())
            {
                return firstvalue;
            }
            else if (mess.GetIsAutoLangDetectForDisplay())
            {
                return firstvalue;
            }
            else
            {
                return EnumEx.GetSocketLang(mess.GetTranslationLangForDisplay())
                        == mess.RawLanguage
                        ? firstvalue
                        : firstvalue;
            }
        }

        /// <summary>
        /// Returns the lower caption line. It is empty when there is no translation, when
        /// translation is disabled, or when translation-only has no ready translation. Otherwise it
        /// is the cleaned translation, reformatted when the source begins with the summary header.
        /// </summary>
        public static string GetSecondValue(this DisplayMessage mess)
        {
            if (mess.HasScriptTranslation)
            {
                return mess.ScriptTranslationText ?? string.Empty;
            }

            var content = mess.Content;
            var contents = mess.TranslateContent;

            string first = CleanKeyboardEmoji(content);
            string second = CleanKeyboardEmoji(contents);

            var secondvalue = ChangeAiSummaryTitle(first);

            if (string.IsNullOrEmpty(contents))
            {
                return "";
            }

            if (!mess.GetIsTranslationEnableForDisplay())
            {
                return "";
            }

            if (mess.GetIsOnlyTranslateForDisplay() && mess.IsTranslationDisplayReady && !string.IsNullOrEmpty(contents))
            {
                return content.StartsWith("AI要約結果") ? ReformatSummary(second) : second;
            }
            else if (mess.GetIsOnlyTranslateForDisplay())
            {
                return "";
            }
            else if (mess.GetIsAutoLangDetectForDisplay())
            {
                return content.StartsWith("AI要約結果") ? ReformatSummary(second) : second;
            }
            else
            {
                // In fixed-language mode, when the target's socket code equals the message's raw
                // language, the lower line shows the cleaned source (or the header-replaced source
                // for a summary) instead of the translation.
                return
                    EnumEx.GetSocketLang(mess.GetTranslationLangForDisplay())
                    == mess.RawLanguage
                    ? content.StartsWith("AI要約結果") ? secondvalue : first
                    : content.StartsWith("AI要約結果") ? ReformatSummary(second) : second;
            }
        }
        public static string GetFirstEmoji(this DisplayMessage mess)
        {

            var content = mess.Content;
            var contents = mess.TranslateContent;

            // The flag is hidden only when the override is explicitly false; a null override still
            // shows the icon. The checks below test the raw content, before any keyboard mark is
            // removed.
            if (mess.DisplayIsLanguageFlagVisible.HasValue && !mess.GetIsLanguageFlagVisibleForDisplay())
            {
                return null;
            }

            // No icon when only the translation is shown. Otherwise the speaker icon appears when
            // there is no translation, the keyboard icon when the source contains the mark, and
            // the sparkle icon for an AI summary.
            if (mess.GetIsOnlyTranslateForDisplay() && mess.IsTranslationDisplayReady && !string.IsNullOrEmpty(contents))
            {
                return null;
            }
            else if (string.IsNullOrEmpty(contents))
            {
                return "🗣️ ";
            }
            // Keyboard 表示判定
            else if (content.Contains("⌨"))
            {
                return "⌨ ";
            }
            else if (content.StartsWith("AI要約結果"))
            {
                return "✨ ";
            }
            else
            {
                return "🗣️ ";
            }
        }

        /// <summary>
        /// Returns the flag of the translation language with a trailing space. It returns null when
        /// flags are hidden or when there is no translation.
        /// </summary>
        public static string GetSecondEmoji(this DisplayMessage mess)
        {
            if (!mess.GetIsLanguageFlagVisibleForDisplay())
            {
                return null;
            }

            var content = mess.Content;
            var contents = mess.TranslateContent;

            var secondLang = mess.RawTranslateLanguage.GetEmojiLang<LangEnumes>();

            if (string.IsNullOrEmpty(contents))
            {
                return null;
            }

            return secondLang + " ";
        }

        private static string GetLanguageFlag(string socketLanguage)
        {
            if (string.IsNullOrWhiteSpace(socketLanguage)) return null;
            foreach (LangEnumes lang in Enum.GetValues(typeof(LangEnumes)))
            {
                if (string.Equals(lang.GetSocketLang<LangEnumes>(), socketLanguage, StringComparison.OrdinalIgnoreCase))
                {
                    return lang.GetEmojiLang<LangEnumes>();
                }
            }
            return null;
        }

        /// <summary>
        /// Keyboard⌨を消す処理
        /// </summary>
        public static string CleanKeyboardEmoji(this string input)
        {
            // Removes the mark together with its U+FE0F variation selector first, then any bare
            // marks, then leading whitespace. For example, a keyboard mark with its selector, a
            // space and "hello" becomes "hello". Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(input)) return input;

            if (input.Contains("⌨"))
            {
                return input
                    .Replace("⌨\uFE0F", "")
                    .Replace("⌨", "")
                    .TrimStart();
            }

            return input;
        }

        /// <summary>
        /// Keyboard⌨を消す処理（削除の有無を返す）
        /// </summary>
        public static string CleanKeyboardEmoji(this string input, out bool replaced)
        {
            replaced = false;
            if (string.IsNullOrEmpty(input)) return input;

            if (input.Contains("⌨"))
            {
                replaced = true;
                return input
                    .Replace("⌨\uFE0F", "")
                    .Replace("⌨", "")
                    .TrimStart();
            }

            return input;
        }

        /// <summary>
        /// The three-letter code is detected from the whole text, header included. Replace changes
        /// every occurrence of the header, not only the leading one.
        /// </summary>
        public static string ChangeAiSummaryTitle(string originalText)
        {
            if (string.IsNullOrEmpty(originalText))
            {
                return originalText;
            }

            if (!originalText.StartsWith("AI要約結果"))
            {
                return originalText;
            }

            string lang = LangDetection.GetCode3(originalText);

            return originalText.Replace("AI要約結果", lang);
        }

        /// <summary>
        /// Text counts as already formatted when it has several lines and starts with its own
        /// detected language code. Otherwise the method waits for an AI-formatted version and
        /// returns the original when the reply is blank. Because the display getters call it, each
        /// display of a summary translation can trigger that request.
        /// </summary>
        public static string ReformatSummary(this string originalText)
        {
            if (string.IsNullOrEmpty(originalText)) return originalText;

            string originalLang = LangDetection.GetCode3(originalText);

            if (originalText.Contains('\n') && originalText.StartsWith(originalLang))
            {
                return originalText;
            }

            var formatted = Services.AI.ChatGPTManage.RequestFormattedSummary(originalText);
            if (!string.IsNullOrWhiteSpace(formatted))
            {
                return formatted;
            }

            return originalText;
        }
    }
}
