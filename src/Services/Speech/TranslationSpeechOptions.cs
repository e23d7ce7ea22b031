/*
 * Maps each language to the Azure locale and Neural voice name that SpeakTextAsync configures. It
 * also provides a timeline that spreads a highlighted span evenly across a known duration. The
 * timeline splits the span into text elements once, in its constructor. It then maps any elapsed
 * time to one element by simple proportion, so highlighting works without per-character timing.
 */
using System;
using System.Globalization;
using System.Linq;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;

namespace ZalreLia.Services.Speech
{
    internal sealed class TranslationSpeechHighlightTimeline
    {
        private readonly string text;
        private readonly int[] starts;
        private readonly int end;
        private readonly TimeSpan duration;

        /// <summary>
        /// Immutable after construction, so GetHighlight can be called repeatedly as playback goes
        /// on.
        /// </summary>
        public TranslationSpeechHighlightTimeline(string text, int start, int length, TimeSpan duration)
        {
            this.text = text ?? string.Empty;
            // end is clamped to 0..text.Length. The sum is done in long so that a very large
            // length cannot overflow int.
            this.end = (int)Math.Min(this.text.Length, Math.Max(0L, (long)start + length));
            // Keeps each text-element boundary inside [start, end), so a base letter and its
            // combining marks count as one step. A negative start or a non-positive length leaves
            // this empty.
            this.starts = StringInfo
                .ParseCombiningCharacters(this.text)
                .Where(index => start >= 0 && length > 0 && index >= start && index < end)
                .ToArray();
            this.duration = duration;
        }

        public SpeechTextHighlight GetHighlight(TimeSpan elapsed)
        {
            // Returns null before playback starts, after a positive duration has fully elapsed, or
            // when the span holds no elements. A zero or negative duration never expires and
            // always selects the first element.
            if (this.starts.Length == 0 || elapsed < TimeSpan.Zero || (this.duration > TimeSpan.Zero && elapsed >= this.duration))
            {
                return null;
            }

            // Example: text "Hello world" with start 6 and length 5 gives starts [6,7,8,9,10] and
            // end 11. At 230 ms of 500 ms, 230/500*5 = 2.3 truncates to 2, so the highlight is
            // offset 8, length 1 ("r").
            var index = this.duration <= TimeSpan.Zero
                ? 0
                : Math.Min(this.starts.Length - 1, (int)(elapsed.TotalMilliseconds / this.duration.TotalMilliseconds * this.starts.Length));
            // The last element runs to end, since there is no next boundary.
            var highlightEnd = index + 1 < this.starts.Length ? this.starts[index + 1] : this.end;
            return new SpeechTextHighlight(this.text, this.starts[index], highlightEnd - this.starts[index]);
        }
    }

    /// <summary>
    /// 翻訳表示の読み上げ provider と言語ごとの既定Neural音声を解決する。
    /// </summary>
    internal static class TranslationSpeechOptions
    {
        /// <summary>
        /// Azure is the only provider the resolvers below serve.
        /// </summary>
        public const TranslationSpeechProvider Provider = TranslationSpeechProvider.Azure;

        /// <summary>
        /// Listed languages get an explicit regional locale. All others take the code from
        /// GetSpeechToTextLang, falling back to "ja-JP" when it returns null, with surrounding
        /// whitespace trimmed.
        /// </summary>
        public static string ResolveAzureLocale(LangEnumes language)
        {
            return language switch
            {
                LangEnumes.zh => "zh-CN",
                LangEnumes.hk => "zh-HK",
                LangEnumes.tw => "zh-TW",
                LangEnumes.br => "pt-BR",
                LangEnumes.pt => "pt-PT",
                LangEnumes.ei => "en-IN",
                LangEnumes.gb => "en-GB",
                LangEnumes.en => "en-US",
                _ => (language.GetSpeechToTextLang() ?? "ja-JP").Trim()
            };
        }

        /// <summary>
        /// Returns a Neural voice name for each listed language. Any language not listed gets the
        /// ja-JP voice, so the result is never blank.
        /// </summary>
        public static string ResolveAzureVoice(LangEnumes language)
        {
            return language switch
            {
                LangEnumes.en => "en-US-JennyNeural",
                LangEnumes.gb => "en-GB-SoniaNeural",
                LangEnumes.ei => "en-IN-NeerjaNeural",
                LangEnumes.zh => "zh-CN-XiaoxiaoNeural",
                LangEnumes.tw => "zh-TW-HsiaoChenNeural",
                LangEnumes.hk => "zh-HK-HiuMaanNeural",
                LangEnumes.kr => "ko-KR-SunHiNeural",
                LangEnumes.vi => "vi-VN-HoaiMyNeural",
                LangEnumes.pt => "pt-PT-RaquelNeural",
                LangEnumes.br => "pt-BR-FranciscaNeural",
                LangEnumes.es => "es-ES-ElviraNeural",
                LangEnumes.de => "de-DE-KatjaNeural",
                LangEnumes.fr => "fr-FR-DeniseNeural",
                LangEnumes.it => "it-IT-ElsaNeural",
                LangEnumes.ua => "uk-UA-PolinaNeural",
                LangEnumes.my => "ms-MY-YasminNeural",
                LangEnumes.la => "lo-LA-KeomanyNeural",
                LangEnumes.tr => "tr-TR-EmelNeural",
                LangEnumes.ph => "fil-PH-BlessicaNeural",
                LangEnumes.np => "ne-NP-HemkalaNeural",
                LangEnumes.id => "id-ID-GadisNeural",
                LangEnumes.th => "th-TH-PremwadeeNeural",
                LangEnumes.mm => "my-MM-NilarNeural",
                LangEnumes.uz => "uz-UZ-MadinaNeural",
                LangEnumes.si => "si-LK-ThiliniNeural",
                LangEnumes.km => "km-KH-SreymomNeural",
                LangEnumes.fi => "fi-FI-NooraNeural",
                LangEnumes.cs => "cs-CZ-VlastaNeural",
                LangEnumes.da => "da-DK-ChristelNeural",
                LangEnumes.ru => "ru-RU-SvetlanaNeural",
                LangEnumes.ar => "ar-SA-ZariyahNeural",
                LangEnumes.sv => "sv-SE-SofieNeural",
                LangEnumes.pl => "pl-PL-ZofiaNeural",
                LangEnumes.hi => "hi-IN-SwaraNeural",
                LangEnumes.kn => "kn-IN-SapnaNeural",
                LangEnumes.ur => "ur-IN-GulNeural",
                LangEnumes.mn => "mn-MN-YesuiNeural",
                LangEnumes.fa => "fa-IR-DilaraNeural",
                _ => "ja-JP-NanamiNeural",
            };
        }
    }
}
