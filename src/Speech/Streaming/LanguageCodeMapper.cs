/*
 * Converts between the socket language names and the numeric language codes used in the streaming
 * config. The two switches are inverses for the 40 names listed, and adding a language requires
 * updating both so they round-trip.
 */
namespace ZalreLia.Speech.Streaming
{
    internal static class LanguageCodeMapper
    {
        /// <summary>
        /// Matches the exact, case-sensitive name. A null or unknown name falls to the default case
        /// and yields -1. For example, "english" gives 1 and "English" gives -1.
        /// </summary>
        public static int GetLanguageCode(string langString)
        {
            // The order of the cases has no effect, and each name maps to a distinct code from 1
            // to 40, with 8 unused.
            switch (langString)
            {
                case "japanese":
                    return 4;
                case "english":
                    return 1;
                case "chinese":
                    return 2;
                case "vietnam":
                    return 5;
                case "portugal":
                    return 21;
                case "spain":
                    return 6;
                case "korea":
                    return 12;
                case "uk":
                    return 10;
                case "germany":
                    return 13;
                case "france":
                    return 14;
                case "italy":
                    return 15;
                case "ukraine":
                    return 16;
                case "malaysia":
                    return 17;
                case "laos":
                    return 18;
                case "toruko":
                    return 19;
                case "philippines":
                    return 7;
                case "nepal":
                    return 20;
                case "indonesia":
                    return 9;
                case "taiwan":
                    return 11;
                case "brazil":
                    return 3;
                case "tai":
                    return 22;
                case "burma":
                    return 23;
                case "enindia":
                    return 24;
                case "uzbek":
                    return 25;
                case "sinhala":
                    return 26;
                case "khmer":
                    return 27;
                case "cantonese":
                    return 28;
                case "finnish":
                    return 29;
                case "czech":
                    return 30;
                case "danish":
                    return 31;
                case "russia":
                    return 32;
                case "arabic":
                    return 33;
                case "swedish":
                    return 34;
                case "polish":
                    return 35;
                case "hindi":
                    return 36;
                case "kannada":
                    return 37;
                case "urdu":
                    return 38;
                case "mongolian":
                    return 39;
                case "persian":
                    return 40;
                // -1 marks an unknown language. StreamingConfigBuilder checks for it to turn off
                // auto-detection.
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Inverse of GetLanguageCode. For example, 28 gives "cantonese" and
        /// GetLanguageCode("cantonese") gives 28 back.
        /// </summary>
        public static string GetLanguageName(int languageCode, string fallback)
        {
            switch (languageCode)
            {
                case 4:
                    return "japanese";
                case 1:
                    return "english";
                case 2:
                    return "chinese";
                case 5:
                    return "vietnam";
                case 21:
                    return "portugal";
                case 6:
                    return "spain";
                case 12:
                    return "korea";
                case 10:
                    return "uk";
                case 13:
                    return "germany";
                case 14:
                    return "france";
                case 15:
                    return "italy";
                case 16:
                    return "ukraine";
                case 17:
                    return "malaysia";
                case 18:
                    return "laos";
                case 19:
                    return "toruko";
                case 7:
                    return "philippines";
                case 20:
                    return "nepal";
                case 9:
                    return "indonesia";
                case 11:
                    return "taiwan";
                case 3:
                    return "brazil";
                case 22:
                    return "tai";
                case 23:
                    return "burma";
                case 24:
                    return "enindia";
                case 25:
                    return "uzbek";
                case 26:
                    return "sinhala";
                case 27:
                    return "khmer";
                case 28:
                    return "cantonese";
                case 29:
                    return "finnish";
                case 30:
                    return "czech";
                case 31:
                    return "danish";
                case 32:
                    return "russia";
                case 33:
                    return "arabic";
                case 34:
                    return "swedish";
                case 35:
                    return "polish";
                case 36:
                    return "hindi";
                case 37:
                    return "kannada";
                case 38:
                    return "urdu";
                case 39:
                    return "mongolian";
                case 40:
                    return "persian";
                // Unlisted codes, including -1 and the unused 8, return the caller's fallback
                // unchanged, which may be null.
                default:
                    return fallback;
            }
        }
    }
}
