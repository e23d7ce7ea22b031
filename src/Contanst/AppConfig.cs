/*
 * Keeps the app's file locations, the bundled MeCab lookup, the colour and kana tables and the
 * version helpers as static members. Path fields are built from the per-user roaming and local
 * application-data folders when the class is first used. The MeCab system dictionary folder is
 * found lazily, on the first read of MecabDicPath, by probing directories near the executable. The
 * shared total dictionary is held here too, and every assignment tells JapaneseRubyReader to
 * rebuild its configuration. Version strings are cut to three numeric parts, which GetVersionInt
 * packs into one comparable integer.
 */
using ZalreLia.Models;
using System;
using System.Collections.Generic;
using System.IO;
using ZalreLia.Speech.Text;

namespace ZalreLia.Contanst
{
    public class AppConfig
    {
        public const int REMARK_TYPE_NORMAL = 0;
        public const int REMARK_TYPE_OTHER = 5;
        public const int REMARK_TYPE_IMAGE = 6;
        public const int REMARK_TYPE_CHATGPT = 10;

        public class Notification
        {
            public const string JsonFileName = "Data.json";
            public static string StoreFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnoZa/Notification/Files");
        }

        public class Audio
        {
            public static string StoreFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnoZa/Audio/Files");
            /// <summary>
            /// Each template takes an object key in its one slot; the bucket names match the sound
            /// buckets in S3Config.
            /// </summary>
            public static string S3ObnoZa2019Url = "https://s3-ap-northeast-1.amazonaws.com/sounds.yy.system.phase3/{0}";
            public static string S3C001Url = "https://s3-ap-northeast-1.amazonaws.com/sounds.yy.system.tenant-c001/{0}";
            public static string S3LiteVersionUrl = "https://s3-ap-northeast-1.amazonaws.com/sounds.yy.probe.demo.2020/{0}";
        }

        public class DictionaryPath
        {
            public static string DicPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\system\\dictionary");
            private static string? mecabDicPath;
            /// <summary>
            /// Resolved once and cached in mecabDicPath, so a directory created after the first
            /// read is not noticed for the rest of the process.
            /// </summary>
            public static string MecabDicPath => mecabDicPath ??= ResolveMecabDicPath();
            public static string UserMecabDicPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\system\\dictionary\\dic\\000_master.dic");

            /// <summary>
            /// Lists every .dic file in the folder of UserMecabDicPath, whether or not that named
            /// file exists. Files are sorted case-insensitively by full path so the order is
            /// stable; for example, 000_master.dic comes before a.dic because digits precede
            /// letters.
            /// </summary>
            public static string[] GetUserMecabDicPaths()
            {
                string? directory = Path.GetDirectoryName(UserMecabDicPath);
                // A missing folder gives an empty array instead of an exception.
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return Array.Empty<string>();
                return Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
                    .Where(path => Path.GetExtension(path).Equals(".dic", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            /// <summary>
            /// A directory counts as a MeCab dictionary only when all five of these files are
            /// present.
            /// </summary>
            private static readonly string[] MecabRequiredFiles =
            [
                "char.bin",
                "dicrc",
                "matrix.bin",
                "sys.dic",
                "unk.dic"
            ];

            /// <summary>
            /// Builds an ordered list of candidate folders and returns the first one that holds
            /// every required file.
            /// </summary>
            private static string ResolveMecabDicPath()
            {
                List<string> candidates = [];

                void AddCandidate(string path)
                {
                    // Duplicates are dropped case-insensitively, because the walk below visits the
                    // base directory itself again when i is 0.
                    if (!string.IsNullOrWhiteSpace(path)
                        && !candidates.Contains(path, StringComparer.OrdinalIgnoreCase))
                    {
                        candidates.Add(path);
                    }
                }

                string appBase = System.AppContext.BaseDirectory;
                AddCandidate(Path.Combine(appBase, "Speech", "Text", "Models", "MeCab"));
                AddCandidate(Path.Combine(appBase, "dic"));
                AddCandidate(Path.Combine(appBase, "mecab"));

                DirectoryInfo? current = new DirectoryInfo(appBase);
                // Walks up at most six levels, starting at the base itself. For a base of
                // C:\app\bin\Debug it tries Debug, bin, app and C:\, then stops because Parent
                // becomes null.
                for (int i = 0; current != null && i < 6; i++, current = current.Parent)
                {
                    AddCandidate(Path.Combine(current.FullName, "Speech", "Text", "Models", "MeCab"));
                    AddCandidate(Path.Combine(current.FullName, "dic"));
                    AddCandidate(Path.Combine(current.FullName, "mecab"));
                }

                string? validPath = candidates.FirstOrDefault(IsValidMecabDirectory);
                // When no candidate qualifies, the default location is returned anyway, so the
                // result is not guaranteed to contain the required files.
                return validPath
                    ?? Path.Combine(appBase, "Speech", "Text", "Models", "MeCab");
            }

            private static bool IsValidMecabDirectory(string path)
            {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                {
                    return false;
                }

                return MecabRequiredFiles.All(file => File.Exists(Path.Combine(path, file)));
            }
        }

        public static string RoamingFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa");
        public static string StoreFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\ini.ini");
        /// <summary>
        /// A template with one slot for the file name stem, which gives a .json file under
        /// ChannelStore.
        /// </summary>
        public static string ChannelSessionStorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\ChannelStore\\{0}.json");
        public static string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnoZa/Logs");
        public static string RecommendationEmailPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\recommendation.json");
        public static string RealUserDictionaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\system\\dictionary\\RealUserDictionary.xml");
        public static string TotalDictionaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\system\\dictionary\\TotalDictionary.xml");
        /// <summary>
        /// A computed property, so it reflects whatever RoamingFileName holds each time it is read,
        /// since that field can be reassigned.
        /// </summary>
        internal static string SubtitleSummaryPromptPath => Path.Combine(RoamingFileName, "subtitle-summary-prompts.json");
        public static string UserDictionaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\system\\dictionary\\UserDictionary.xml");
        public static string ImportDictionaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\system\\dictionary\\ImportDictionary.xml");
        public static string DownloadDictionaryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\system\\dictionary\\DownloadDictionary.xml");
        public static string RecommendationGroupIdPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\GroupIdRecommendation.json");
        public static string MeetingPasswordPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\MeetingPassword.json");
        public static string LoginInfoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\info.json");
        public static string PromptPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\prompt.txt");
        public static string Core14Path = Path.Combine([System.AppContext.BaseDirectory, "Speech", "LanguageDetection", "Models", "Core14.profile.xml"]);
        public static string AltTextSpeechPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa\\speech_alternatives.xml");
        private static Models.Dictionary? rubyDictionary;
        /// <summary>
        /// Backed by rubyDictionary. The setter invalidates JapaneseRubyReader on every assignment,
        /// including null or the same instance.
        /// </summary>
        public static Models.Dictionary? totalDictionary
        {
            get => rubyDictionary;
            set
            {
                rubyDictionary = value;
                JapaneseRubyReader.InvalidateConfiguration();
            }
        }

        public static string Version { get; } = ResolveApplicationVersion();

        private static string ResolveApplicationVersion()
        {
            Version? assemblyVersion = typeof(AppConfig).Assembly.GetName().Version;
            return assemblyVersion is null
                ? "0.0.0"
                : $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
        }

            public static string[] Colors = new string[]
            {
            "#79D6F9", "#F5CCF7", "#F9D98C", "#B8E297", "#3DACF7", "#F07F5A",
            "#95D26B", "#CDCDCD", "#DA407A", "#F5B433", "#579F2B", "#8E5AF7",
            "#B97A19", "#EF5931", "#ED9F9F"
            };

        /// <summary>
        /// Maps each kana row label to the hiragana and katakana characters of that row; the last
        /// entry holds the union of all the other rows.
        /// </summary>
        public static Dictionary<string, string> WordsFilter = new Dictionary<string, string>
        {
            { "あ行", "あいうえおアイウエオ" },
            { "か行、が行", "かきくけこがぎぐげごカキクケコガギグゲゴ" },
            { "さ行、ざ行", "さしすせそざじずぜぞサシスセソザジズゼゾ" },
            { "た行、だ行", "たちつてとだぢづでどタチツテトダヂヅデド" },
            { "な行", "なにぬねのナニヌネノ" },
            { "は行、ば行、ぱ行", "はひふへほばびぶべぼぱぴぷぺぽハヒフヘホバビブベボパピプペポ" },
            { "ま行", "まみむめもマミムメモ" },
            { "や行", "やヤ" },
            { "ら行", "らりるれろラリルレロ" },
            { "わ行", "わをんワヲン" },
            { "英数字、その他", "あいうえおアイウエオかきくけこがぎぐげごカキクケコガギグゲゴさしすせそざじずぜぞサシスセソザジズゼゾたちつてとだぢづでどタチツテトダヂヅデドなにぬねのナニヌネノはひふへほばびぶべぼぱぴぷぺぽハヒフヘホバビブベボパピプペポまみむめもマミムメモやヤらりるれろラリルレロわをんワヲン" }
        };

        public static string GetVersionStr()
        {
            // Joins the localized label and the version with a full-width colon.
            return Resources.Version + "：" + AppConfig.Version;
        }

        /// <summary>
        /// Packs the version as major*10000 + minor*100 + build, so "1.2.3" gives 10203. The
        /// ordering holds only while minor and build stay below 100, and any fourth part is
        /// ignored.
        /// </summary>
        public static int GetVersionInt(string version)
        {
            var ar_version = version.Split('.');
            // A version with fewer than three parts throws IndexOutOfRangeException, and a
            // non-numeric part throws FormatException.
            return Int32.Parse(ar_version[0]) * 10000 + Int32.Parse(ar_version[1]) * 100 + Int32.Parse(ar_version[2]);
        }
    }
}
