/*
 * Builds word-correction tables from dictionary XML files and uses them to rewrite recognised
 * Japanese speech. InitDictionary (server files plus the total dictionary) or
 * InitDictionaryOnlyUser (total dictionary only) clears every table, sorts each entry by the form
 * of its word into English phrases, regex rules, regex search rules, hiragana readings (kept in
 * two tries) or literal replacements, and then reloads the MeCab tagger. MecabExecute splits a
 * transcript into WordsResult tokens with hiragana readings, and ReadDictionary joins runs of
 * tokens whose readings spell a dictionary reading, retrying on MeCab N-best parses when a longer
 * entry was cut off. ReplaceDictionary, RealtimeReplaceDictionary,
 * ReplaceEnglishDictionaryByPhrase and UnitCorrection rewrite text or tokens afterwards.
 * Total-dictionary entries act as user entries and win over server entries with the same key.
 * Until an init method has run, the tagger is null and MecabExecute returns an empty list.
 */
using MeCab;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Infrastructure.Validation;
using ZalreLia.Models;

namespace ZalreLia.Speech.Text
{
    /// <summary>
    /// All tables are instance state that the init methods clear and refill in place, so readers
    /// see whatever the last init left, including a partly filled set if that init threw part way.
    /// </summary>
    internal class WordDictionary
    {



        /// <summary>
        /// One dictionary pair whose meaning depends on the list holding it: in replace and reading
        /// lists, reading is the text or kana to find and word is what replaces it; in the regex
        /// list, reading is the pattern; in the English lists, reading is the phrase and word the
        /// output; in realtimeDictionary the roles swap, and word is found and replaced by reading.
        /// </summary>
        private class WordLengthDictionary
        {

            /// <summary>
            /// 文字列
            /// </summary>
            public string word;

            /// <summary>
            /// 読み
            /// </summary>
            public string reading;

        }

        /// <summary>
        /// Node of a character trie over readings. readingTrieRoot stores readings as written;
        /// normalizedReadingTrieRoot stores them after NormalizeReading, so spellings that differ
        /// only in how a long vowel is written share a path.
        /// </summary>
        private sealed class ReadingTrieNode
        {
            /// <summary>
            /// Number of characters from the root, which has 0; used as the matched reading length
            /// when parses are compared.
            /// </summary>
            public int Depth { get; set; }
            /// <summary>
            /// The character on the edge into this node; AdvanceReadingNodes normalizes it together
            /// with the next token's reading.
            /// </summary>
            public char Character { get; set; }
            /// <summary>
            /// Set only on normalized-trie nodes: original reading to word, so several readings
            /// that normalize to this path keep their own words and an ambiguous hit can be
            /// detected.
            /// </summary>
            public Dictionary<string, string> NormalizedUserWords { get; set; }
            /// <summary>
            /// Same as NormalizedUserWords, for server entries.
            /// </summary>
            public Dictionary<string, string> NormalizedServerWords { get; set; }
            public Dictionary<char, ReadingTrieNode> Children { get; } = new Dictionary<char, ReadingTrieNode>();
            /// <summary>
            /// Exact-trie word for a server reading ending here; the last server entry loaded with
            /// this reading overwrites it.
            /// </summary>
            public string ServerWord { get; set; }
            /// <summary>
            /// Exact-trie word for a user reading; looked up before ServerWord.
            /// </summary>
            public string UserWord { get; set; }
        }

        public bool mecabFirstRunFlg = false;
        /// <summary>
        /// Shared MeCab tagger; read, replaced and released only under taggerLock, and null before
        /// the first reload and after Dispose.
        /// </summary>
        private MeCabTagger tagger;
        /// <summary>
        /// Directory returned with the tagger by CreateTagger; always handed back together with its
        /// tagger to DisposeTagger.
        /// </summary>
        private DirectoryInfo taggerSnapshot;
        /// <summary>
        /// Set once by Dispose; afterwards ReloadTagger releases any new tagger at once and parsing
        /// returns empty results.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Upper bound on how many consecutive tokens one reading match may join; the trie walk
        /// stops after this many tokens even if the trie continues.
        /// </summary>
        private const int MAX_READING_JOIN_WORD_COUNT = 12;
        /// <summary>
        /// Number of N-best parses read from MeCab; repeated parses count toward it, so fewer
        /// distinct alternatives may come back.
        /// </summary>
        private const int MAX_MECAB_NBEST_CANDIDATES = 20;
        /// <summary>
        /// Token alternatives in order: runs of letters, marks, digits, underscore or apostrophe
        /// joined by single hyphens; one ASCII punctuation mark; any other single non-space
        /// character; a run of whitespace. Every character lands in some token, so joining the
        /// tokens gives the input back. For "Hi, e-mail  ok" the tokens are "Hi", ",", " ",
        /// "e-mail", "  ", "ok".
        /// </summary>
        private const string TokenPattern = @"(?:[\p{L}\p{M}\p{N}_']+(?:-[\p{L}\p{M}\p{N}_']+)*)|[.,!?;:]|\S|\s+";
        /// <summary>
        /// Matches a token made only of whitespace; ReplaceEnglishDictionaryByPhrase copies such
        /// tokens through unchanged.
        /// </summary>
        private static readonly Regex WhiteRegex = new Regex(
            "^\\s+$",
            RegexOptions.Compiled,
            RegexPolicy.InputTimeout);

        /// <summary>
        /// Compiled once and shared by all instances; a match timeout makes
        /// SplitToTokensPreservingPunctuation fall back to a single token.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(
            TokenPattern,
            RegexOptions.Compiled,
            RegexPolicy.DocumentTimeout);

        /// <summary>
        /// Filled only by SetRealtimeReplaceDictionary. InitDictionary clears it,
        /// InitDictionaryOnlyUser does not.
        /// </summary>
        private List<WordLengthDictionary> realtimeDictionary = new List<WordLengthDictionary>();
        /// <summary>
        /// Server English entries: every item of an XML file whose path contains "English", plus
        /// items flagged isEnglish in the other server files.
        /// </summary>
        private List<WordLengthDictionary> englishDictionary = new List<WordLengthDictionary>();
        /// <summary>
        /// Items flagged isEnglish in the total dictionary; only InitDictionary fills it.
        /// </summary>
        private List<WordLengthDictionary> userEnglishDictionary = new List<WordLengthDictionary>();
        /// <summary>
        /// English phrases indexed by their first key token in lower case; the comparer also
        /// ignores case. BuildPhraseDict rebuilds it from scratch.
        /// </summary>
        public Dictionary<string, List<Candidate>> PhraseDictByFirstWord { get; private set; } = new Dictionary<string, List<Candidate>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One English phrase: the tokens to match, with whitespace and punctuation removed, and
        /// the text written in their place.
        /// </summary>
        public class Candidate
        {
            public List<string> KeyTokens { get; set; } = new List<string>();
            public string Value { get; set; } = "";
        }

        /// <summary>
        /// Literal replacements from server files, split by the length of the reading to find:
        /// lists 1 to 8 hold readings of that many characters, Last holds 9 or more.
        /// ReplaceDictionaryInternal walks them from shortest to longest.
        /// </summary>
        private List<WordLengthDictionary> replaceDictionary1Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> replaceDictionary2Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> replaceDictionary3Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> replaceDictionary4Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> replaceDictionary5Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> replaceDictionary6Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> replaceDictionary7Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> replaceDictionary8Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> replaceDictionaryLastWords = new List<WordLengthDictionary>();

        /// <summary>
        /// Same buckets for the total dictionary; applied after the server buckets, and they mask
        /// server entries with the same reading.
        /// </summary>
        private List<WordLengthDictionary> userReplaceDictionary1Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReplaceDictionary2Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReplaceDictionary3Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReplaceDictionary4Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReplaceDictionary5Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReplaceDictionary6Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReplaceDictionary7Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReplaceDictionary8Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReplaceDictionaryLastWords = new List<WordLengthDictionary>();

        /// <summary>
        /// Hiragana reading entries from server files, bucketed by length like the replace lists;
        /// matching in _GetLongestReadingDictionaryMatch reads the tries, not these lists.
        /// </summary>
        private List<WordLengthDictionary> readingDictionary1Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> readingDictionary2Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> readingDictionary3Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> readingDictionary4Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> readingDictionary5Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> readingDictionary6Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> readingDictionary7Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> readingDictionary8Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> readingDictionaryLastWords = new List<WordLengthDictionary>();

        /// <summary>
        /// Same buckets for total-dictionary reading entries.
        /// </summary>
        private List<WordLengthDictionary> userReadingDictionary1Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReadingDictionary2Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReadingDictionary3Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReadingDictionary4Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReadingDictionary5Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReadingDictionary6Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReadingDictionary7Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReadingDictionary8Words = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userReadingDictionaryLastWords = new List<WordLengthDictionary>();

        /// <summary>
        /// Exact reading trie; every init replaces the root, so all earlier entries go with the old
        /// one.
        /// </summary>
        private ReadingTrieNode readingTrieRoot = new ReadingTrieNode();
        /// <summary>
        /// Normalized reading trie, filled alongside readingTrieRoot by AddReadingToTrie.
        /// </summary>
        private ReadingTrieNode normalizedReadingTrieRoot = new ReadingTrieNode();

        /// <summary>
        /// Entries whose word was written as "[...]": reading holds a pattern that compiled when
        /// loaded, and word is the replacement, which may use $ group references.
        /// </summary>
        private List<WordLengthDictionary> regExDictionaryWords = new List<WordLengthDictionary>();
        private List<WordLengthDictionary> userRegExDictionaryWords = new List<WordLengthDictionary>();


        /// <summary>
        /// Parsed "{...}" entry: matches of reg are found, searchWord inside the match is swapped
        /// for replaceWord, and the result is written back into the text.
        /// </summary>
        public class RegExSearchDictionaryInfo
        {
            public string reg;
            public string searchWord;
            public string replaceWord;
        }

        /// <summary>
        /// Server regex search rules; an entry is skipped at replace time when the user list has
        /// the same reg and searchWord.
        /// </summary>
        private List<RegExSearchDictionaryInfo> regExSearchDictionaryWords = new List<RegExSearchDictionaryInfo>();
        private List<RegExSearchDictionaryInfo> userRegExSearchDictionaryWords = new List<RegExSearchDictionaryInfo>();


        /// <summary>
        /// Words of every total-dictionary item, including disabled and bracketed ones, filled by
        /// InitDictionary; InitDictionaryOnlyUser leaves it as it was.
        /// </summary>
        public List<string> phraseList = new List<string>();

        /// <summary>
        /// リンク読み変換詞
        /// </summary>
        private string[,] replacePronaunceWords = {
            //リンク読み対応
            {"エー", "えい"},
            {"オー", "おお"},
            {"ケー", "けい"},
            {"ゲー", "げい"},
            {"コー", "こう"},
            {"ゴー", "ごう"},
            {"ソー", "そう"},
            {"ゾー", "ぞう"},
            {"セー", "せい"},
            {"ショー", "しょう"},
            {"テー", "てい"},
            {"トー", "とう"},
            {"ドー", "どう"},
            {"チョー", "ちょう"},
            {"ノー", "のう"},
            {"ホー", "ほう"},
            {"ボー", "ぼう"},
            {"モー", "もう"},
            {"ヨー", "よう"},
            {"レー", "れい"}, 
            {"ュー", "ゅう"},
            {"ョー", "ょう"},
        };

        /// <summary>
        /// 補正単位項目
        /// </summary>
        private readonly string[] UNIT_CORRECTION_SUBJECT = { "cm", "CM", "m", "g" };


        //辞書
        private readonly string totalDicFilename = "TotalDictionary.xml";


        /// <summary>
        /// フレーズリスト
        /// </summary>
        private readonly string priorityListFilename = "PriorityList.csv";

        /// <summary>
        /// Guards tagger, taggerSnapshot, disposed and the tagger's lattice level. Parsing runs
        /// inside it, so MecabExecute and MecabExecuteNBest never use the tagger at the same time.
        /// </summary>
        private readonly object taggerLock = new object();

        /// <summary>
        /// 変換確率アップ用フレーズ登録数MAX値
        /// </summary>
        private readonly int MAX_PHRASE_COUNT = 5000;

        /// <summary>
        /// 変換確率アップ用フレーズ総文字数MAX値
        /// </summary>
        private readonly int MAX_CHAR_COUNT = 100000;

        /// <summary>
        /// 変換確率アップ用フレーズ文字数MAX値
        /// </summary>
        private readonly int MAX_CHAR_LENGTH = 100;



        /// <summary>
        /// Creates no tagger; parsing returns empty lists until an init method calls ReloadTagger.
        /// </summary>
        public WordDictionary()
        {
        }

        /// <summary>
        /// Finalizer path into Dispose; the disposed flag makes any call after the first a no-op.
        /// </summary>
        ~WordDictionary()
        {
            Dispose();
        }

        /// <summary>
        /// The fields are detached under the lock, so a parse on another thread either finishes
        /// first or finds tagger null; the release itself runs after the lock is let go. Only the
        /// first call reaches DisposeTagger.
        /// </summary>
        public void Dispose()
        {
            MeCabTagger previousTagger;
            DirectoryInfo previousSnapshot;
            lock (taggerLock)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                previousTagger = tagger;
                tagger = null;
                previousSnapshot = taggerSnapshot;
                taggerSnapshot = null;
            }
            MeCabUserDictionaryFiles.DisposeTagger(previousTagger, previousSnapshot);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Builds the next tagger outside the lock so parsing can go on with the old one meanwhile,
        /// then swaps under the lock and releases whichever tagger lost. If the instance was
        /// disposed while the new tagger was being built, the new tagger and snapshot are the ones
        /// released. An exception from CreateTagger leaves the current tagger in place and reaches
        /// the caller.
        /// </summary>
        private void ReloadTagger()
        {
            DirectoryInfo snapshotDirectory;
            var nextTagger = MeCabUserDictionaryFiles.CreateTagger(
                AppConfig.DictionaryPath.MecabDicPath,
                out snapshotDirectory);
            MeCabTagger previousTagger;
            DirectoryInfo previousSnapshot;
            lock (taggerLock)
            {
                if (disposed)
                {
                    previousTagger = nextTagger;
                    previousSnapshot = snapshotDirectory;
                }
                else
                {
                    previousTagger = tagger;
                    tagger = nextTagger;
                    previousSnapshot = taggerSnapshot;
                    taggerSnapshot = snapshotDirectory;
                }
            }
            MeCabUserDictionaryFiles.DisposeTagger(previousTagger, previousSnapshot);
        }

        /// <summary>
        /// Full rebuild: clears every table, loads each server XML file and the total dictionary,
        /// sorts each enabled item by its word form into a table, builds the English phrase index
        /// and reloads the tagger. An exception outside the per-file catches is logged and ends the
        /// rebuild where it was, leaving the tables partly filled.
        /// </summary>
        public void InitDictionary(string serverDictionaryFolderPath)
        {
            try
            {

                this.replaceDictionary1Words.Clear();
                this.replaceDictionary2Words.Clear();
                this.replaceDictionary3Words.Clear();
                this.replaceDictionary4Words.Clear();
                this.replaceDictionary5Words.Clear();
                this.replaceDictionary6Words.Clear();
                this.replaceDictionary7Words.Clear();
                this.replaceDictionary8Words.Clear();
                this.replaceDictionaryLastWords.Clear();

                this.userReplaceDictionary1Words.Clear();
                this.userReplaceDictionary2Words.Clear();
                this.userReplaceDictionary3Words.Clear();
                this.userReplaceDictionary4Words.Clear();
                this.userReplaceDictionary5Words.Clear();
                this.userReplaceDictionary6Words.Clear();
                this.userReplaceDictionary7Words.Clear();
                this.userReplaceDictionary8Words.Clear();
                this.userReplaceDictionaryLastWords.Clear();

                this.readingDictionary1Words.Clear();
                this.readingDictionary2Words.Clear();
                this.readingDictionary3Words.Clear();
                this.readingDictionary4Words.Clear();
                this.readingDictionary5Words.Clear();
                this.readingDictionary6Words.Clear();
                this.readingDictionary7Words.Clear();
                this.readingDictionary8Words.Clear();
                this.readingDictionaryLastWords.Clear();

                this.userReadingDictionary1Words.Clear();
                this.userReadingDictionary2Words.Clear();
                this.userReadingDictionary3Words.Clear();
                this.userReadingDictionary4Words.Clear();
                this.userReadingDictionary5Words.Clear();
                this.userReadingDictionary6Words.Clear();
                this.userReadingDictionary7Words.Clear();
                this.userReadingDictionary8Words.Clear();
                this.userReadingDictionaryLastWords.Clear();
                // Fresh roots drop every earlier trie entry at once.
                readingTrieRoot = new ReadingTrieNode();
                normalizedReadingTrieRoot = new ReadingTrieNode();

                this.regExDictionaryWords.Clear();
                this.userRegExDictionaryWords.Clear();

                this.regExSearchDictionaryWords.Clear();
                this.userRegExSearchDictionaryWords.Clear();

                this.englishDictionary.Clear();
                this.userEnglishDictionary.Clear();

                realtimeDictionary.Clear();

                PhraseDictByFirstWord.Clear();

                this.phraseList.Clear();

                //サーバー辞書
                string[] serverDictionaryFiles = System.IO.Directory.GetFiles(@serverDictionaryFolderPath, "*.xml", System.IO.SearchOption.TopDirectoryOnly);
                // Kept parallel to allDics: dicFiles[i] is the path allDics[i] came from, and
                // comparing it with totalDicFilePath is how items are marked as user entries.
                List<string> dicFiles = new List<string>();

                // Sort then reverse gives descending path order. Every _Update method and the
                // exact trie let a later entry replace an earlier one with the same key, so for
                // files "a.xml" and "b.xml", b is loaded first and a's entries win.
                Array.Sort(serverDictionaryFiles);
                Array.Reverse(serverDictionaryFiles);

                List<ZalreLia.Models.Dictionary> allDics = new List<ZalreLia.Models.Dictionary>();

                for (int i = 0; i < serverDictionaryFiles.Length; i++)
                {
                    // Each file has its own try, so a file that fails to load is logged and
                    // skipped while the rest still load.
                    try
                    {
                        ZalreLia.Models.Dictionary dic = new ZalreLia.Models.Dictionary();
                        ZalreLia.Infrastructure.Storage.XmlManager.Load<ZalreLia.Models.Dictionary>(serverDictionaryFiles[i], ref dic);
                        // Files with no item array are skipped and never added to allDics, which
                        // keeps it aligned with dicFiles.
                        if (dic == null || dic.dictionaryGroup == null || dic.dictionaryGroup.dictionary == null)
                        {
                            continue;
                        }

                        // An ordinal, case-sensitive test on the whole path. Items from such files
                        // go to englishDictionary as they are, without the group or item enable
                        // checks.
                        if (serverDictionaryFiles[i].Contains("English"))
                        {
                            //英辞書
                            foreach (var item in dic.dictionaryGroup.dictionary)
                            {
                                if (item != null)
                                {
                                    WordLengthDictionary wordItem = new WordLengthDictionary
                                    {
                                        word = item.word?.Replace("\u200B", ""),//ゼロ幅空白文字を除去
                                        reading = item.reading?.Replace("\u200B", ""),//ゼロ幅空白文字を除去
                                    };
                                    englishDictionary.Add(wordItem);
                                }
                            }
                        }
                        else
                        {
                            allDics.Add(dic);
                            dicFiles.Add(serverDictionaryFiles[i]);
                        }

                    }
                    catch (Exception exception)
                    {
                        ClsLog.Error(exception);
                    }
                }


                //総合辞書ファイルパス
                string totalDicFilePath = ZalreLia.Contanst.AppConfig.DictionaryPath.DicPath + "\\" + totalDicFilename;

                //総合辞書を取り込む
                if (System.IO.File.Exists(totalDicFilePath))
                {
                    try
                    {
                        // The load writes through ref into the shared AppConfig.totalDictionary,
                        // so other code sees the reloaded total dictionary even if this method
                        // fails later.
                        ZalreLia.Models.Dictionary tDic = ZalreLia.Contanst.AppConfig.totalDictionary;
                        ZalreLia.Infrastructure.Storage.XmlManager.Load<ZalreLia.Models.Dictionary>(
                            totalDicFilePath,
                            ref tDic);
                        ZalreLia.Contanst.AppConfig.totalDictionary = tDic;
                        // Added to allDics only when it has items, again keeping allDics and
                        // dicFiles aligned.
                        if (ZalreLia.Contanst.AppConfig.totalDictionary?.dictionaryGroup?.dictionary != null)
                        {
                            allDics.Add(ZalreLia.Contanst.AppConfig.totalDictionary);
                            dicFiles.Add(totalDicFilePath);

                            foreach (var item in ZalreLia.Contanst.AppConfig.totalDictionary.dictionaryGroup.dictionary)
                            {
                                // Every item is listed, so disabled items and regex forms end up
                                // in phraseList too.
                                if (item != null)
                                {
                                    // phraseListに登録
                                    phraseList.Add(item.word?.Replace("\u200B", ""));
                                }
                            }
                        }

                    }
                    catch (Exception exception)
                    {
                        ClsLog.Error(exception);
                    }
                }

                //変換確率アップ用フレーズ定義ファイルパス
                string priorityListFilePath = ZalreLia.Contanst.AppConfig.DictionaryPath.DicPath + "\\" + priorityListFilename;
                // Phrase lists: priorityList gets the CSV rows first, then the collected lists are
                // appended under the same caps. priorityList1 takes non-priority total-dictionary
                // words, priorityList2 priority ones and priorityList3 server words, each only if
                // not already in any of the lists.
                List<string> priorityList1_En = new List<string>();
                List<string> priorityList1 = new List<string>();
                List<string> priorityList2 = new List<string>();
                List<string> priorityList3 = new List<string>();
                List<string> priorityList = new List<string>();
                // count and charCount run across the CSV rows and the appended lists together, so
                // CSV rows use up the budget first.
                int count = 0;
                int charCount = 0;

                if (System.IO.File.Exists(priorityListFilePath))
                {
                    // Lines starting with "#" are skipped as comments, and a quoted field may hold
                    // commas. Only the first column of each row is used.
                    using (TextFieldParser parser = new TextFieldParser(priorityListFilePath))
                    {
                        //区切り文字は「,」とする
                        parser.CommentTokens = new string[] { "#" };
                        parser.SetDelimiters(new string[] {","});
                        parser.HasFieldsEnclosedInQuotes = true;

                        while (!parser.EndOfData)
                        {
                            string[] fields = parser.ReadFields();

                            if (fields.Length > 0)
                            {
                                string field = fields[0];

                                // A row is kept only if it is under 100 characters, fewer than
                                // 5000 rows have been kept, and the running total stays under
                                // 100000. With charCount at 99990, a 10-character row brings it to
                                // 100000 and is rejected.
                                if (field.Length < MAX_CHAR_LENGTH
                                    && count < MAX_PHRASE_COUNT
                                    && (charCount + field.Length) < MAX_CHAR_COUNT)
                                {
                                    // Repeated rows are skipped and do not count toward the caps.
                                    if (!priorityList.Contains(field))
                                    {
                                        priorityList.Add(field);
                                        count++;
                                        charCount += field.Length;
                                    }
                                }
                            }
                        }
                    }
                }



                //辞書の各レコードをループ
                for (int i = 0; i < allDics.Count; i++)
                {
                    //辞書マスタデータを引き出し
                    ZalreLia.Models.Dictionary dictionaly = allDics[i];
                    //辞書がONのとき
                    if (dictionaly != null
                        && dictionaly.dictionaryGroup != null
                        && dictionaly.dictionaryGroup.enable)
                    {

                        // The group enable flag was checked above; each item still needs its own
                        // enable flag, a word and a non-empty reading.
                        ZalreLia.Models.DictionaryGroupItem[] dic = dictionaly.dictionaryGroup.dictionary;
                        
                        if (dic != null)
                        {
                            foreach (ZalreLia.Models.DictionaryGroupItem item in dic)
                            {
                                if (item != null
                                    && item.enable
                                    && item.word != null
                                    && !String.IsNullOrEmpty(item.reading))
                                {
                                    // Zero-width spaces are removed before the bracket and brace
                                    // checks below, which test the cleaned word.
                                    var word = item.word?.Replace("\u200B", "");//ゼロ幅空白文字を除去
                                    var reading = item.reading?.Replace("\u200B", "");//ゼロ幅空白文字を除去
                                    // priorityList に使われている文字列
                                    string priorityListFiled = word.Replace("[","").Replace("]", "");


                                    // priorityList の変換確率アップ用フレーズのリスト　に登録されていない場合のみ
                                    if (i < dicFiles.Count
                                        && !priorityList.Contains(priorityListFiled)
                                        && !priorityList1_En.Contains(priorityListFiled)
                                        && !priorityList1.Contains(priorityListFiled)
                                        && !priorityList2.Contains(priorityListFiled)
                                        && !priorityList3.Contains(priorityListFiled))
                                    {
                                        // The bracket-free word goes to exactly one collected
                                        // list, chosen by its source file and the item's priority
                                        // flag.
                                        if (dicFiles[i] == totalDicFilePath)
                                        {
                                            if (item.priority)
                                            {
                                                priorityList2.Add(priorityListFiled);
                                            }
                                            else
                                            {
                                                priorityList1.Add(priorityListFiled);
                                            }
                                        }
                                        else
                                        {
                                            priorityList3.Add(priorityListFiled);
                                        }

                                    }


                                    //英語の場合
                                    if (item.isEnglish == true)
                                    {
                                        // English items skip every other table through the
                                        // continue below.
                                        WordLengthDictionary wordItem = new WordLengthDictionary();

                                        wordItem.word = word;
                                        wordItem.reading = reading;

                                        // Same user/server split as the other tables.
                                        if (dicFiles[i] == totalDicFilePath)
                                        {
                                            this.userEnglishDictionary.Add(wordItem);
                                        }
                                        else
                                        {
                                            this.englishDictionary.Add(wordItem);
                                        }

                                        continue;

                                    }

                                    // A word in square brackets marks a regex rule: the reading is
                                    // the pattern and the word, with every bracket removed, is the
                                    // replacement. Word "[Tokyo]" with reading "tou?kyou" replaces
                                    // each match with "Tokyo".
                                    if(word.StartsWith("[") && word.EndsWith("]"))
                                    {
                                        //正規表現
                                        ZalreLia.Models.DictionaryGroupItem i2 = new ZalreLia.Models.DictionaryGroupItem();
                                        i2.word = word.Replace("[", "").Replace("]", "");
                                        i2.reading = reading;
                                        i2.enable = item.enable;
                                        i2.priority = item.priority;

                                        _UpdateRegExDictionary(i2, (dicFiles[i] == totalDicFilePath));
                                        continue;
                                    }


                                    // A word in braces marks a regex search rule: the reading must
                                    // be "[pattern]>[search]", and the word with every brace
                                    // removed is what replaces search.
                                    if (word.StartsWith("{") && word.EndsWith("}"))
                                    {
                                        //正規表現検索置換
                                        ZalreLia.Models.DictionaryGroupItem i3 = new ZalreLia.Models.DictionaryGroupItem();
                                        i3.word = word.Replace("{", "").Replace("}", "");
                                        i3.reading = reading;
                                        i3.enable = item.enable;
                                        i3.priority = item.priority;

                                        _UpdateRegExSearchDictionary(i3, (dicFiles[i] == totalDicFilePath));
                                        continue;
                                    }


                                    //その他
                                    string[] readingCsv = reading.Split(',');
                                    // A comma-separated reading makes one entry per part. For word
                                    // "東京" and reading "とうきょう,トウキョウ", the hiragana part goes to
                                    // the reading tables and the katakana part to the replace
                                    // tables, where the text "トウキョウ" is swapped for "東京".
                                    foreach (var readingItem in readingCsv)
                                    {
                                        //単語と読みのセット
                                        ZalreLia.Models.DictionaryGroupItem i2 = new ZalreLia.Models.DictionaryGroupItem();
                                        i2.word = word;
                                        i2.reading = readingItem;
                                        i2.enable = item.enable;
                                        i2.priority = item.priority;

                                        // _IsHiragana also accepts "", so an empty part from ",,"
                                        // goes to _UpdateReadingDictionary, which drops it.
                                        if (_IsHiragana(readingItem))
                                        {
                                            //ひらがな指定の場合
                                            //正規化読みをMeCabで行うので ひらがな読み指定 を単語ごとに用意
                                            _UpdateReadingDictionary(i2, (dicFiles[i] == totalDicFilePath));
                                        }
                                        else
                                        {
                                            //漢字 読み指定
                                            _UpdateReplaceDictionary(i2, (dicFiles[i] == totalDicFilePath));
                                        }

                                    }


                                }
                            }

                        }



                    }

                }



                // The collected lists were checked for repeats when filled; here each item only
                // faces the same three caps as the CSV rows.
                for (int i = 0; i < priorityList1_En.Count; i++)
                {
                    //priorityList の変換確率アップ用フレーズのリスト　
                    string field = priorityList1_En[i];
                    if (field.Length < MAX_CHAR_LENGTH
                        && count < MAX_PHRASE_COUNT
                        && (charCount + field.Length) < MAX_CHAR_COUNT)
                    {
                        priorityList.Add(field);
                        count++;
                        charCount += field.Length;
                    }
                }

                // Non-priority total-dictionary words are appended before server words, so they
                // get the remaining budget first.
                for (int i = 0; i < priorityList1.Count; i++)
                {
                    //priorityList の変換確率アップ用フレーズのリスト　
                    string field = priorityList1[i];
                    if (field.Length < MAX_CHAR_LENGTH
                        && count < MAX_PHRASE_COUNT
                        && (charCount + field.Length) < MAX_CHAR_COUNT)
                    {
                        priorityList.Add(field);
                        count++;
                        charCount += field.Length;
                    }
                }

                for (int i = 0; i < priorityList3.Count; i++)
                {
                    //priorityList の変換確率アップ用フレーズのリスト　
                    string field = priorityList3[i];
                    if (field.Length < MAX_CHAR_LENGTH
                        && count < MAX_PHRASE_COUNT
                        && (charCount + field.Length) < MAX_CHAR_COUNT)
                    {
                        priorityList.Add(field);
                        count++;
                        charCount += field.Length;
                    }
                }

                // Server English entries come before user ones in this list, and
                // ReplaceEnglishDictionaryByPhrase lets the later of two equally long matches win,
                // so a user phrase overrides a server phrase with the same tokens.
                BuildPhraseDict(this.englishDictionary.Concat(this.userEnglishDictionary).ToList());

                //MeCab ユーザー辞書を再読み込みする
                ReloadTagger();


            }
            catch (Exception exception)
            {
                // Only logged; the caller gets no sign that the tables are incomplete.
                ZalreLia.Infrastructure.Logging.ClsLog.Error(exception);
            }
        }



        /// <summary>
        /// Rebuilds from the total dictionary alone and marks every item as a user entry; server
        /// tables are cleared and stay empty, so later replacements and reading lookups use user
        /// entries only. realtimeDictionary and phraseList are left as they were. This path checks
        /// no isEnglish flag and removes no zero-width spaces, and userEnglishDictionary is only
        /// cleared, so BuildPhraseDict leaves PhraseDictByFirstWord empty.
        /// </summary>
        public void InitDictionaryOnlyUserDict()
        {
            try
            {

                this.replaceDictionary1Words.Clear();
                this.replaceDictionary2Words.Clear();
                this.replaceDictionary3Words.Clear();
                this.replaceDictionary4Words.Clear();
                this.replaceDictionary5Words.Clear();
                this.replaceDictionary6Words.Clear();
                this.replaceDictionary7Words.Clear();
                this.replaceDictionary8Words.Clear();
                this.replaceDictionaryLastWords.Clear();

                this.userReplaceDictionary1Words.Clear();
                this.userReplaceDictionary2Words.Clear();
                this.userReplaceDictionary3Words.Clear();
                this.userReplaceDictionary4Words.Clear();
                this.userReplaceDictionary5Words.Clear();
                this.userReplaceDictionary6Words.Clear();
                this.userReplaceDictionary7Words.Clear();
                this.userReplaceDictionary8Words.Clear();
                this.userReplaceDictionaryLastWords.Clear();

                this.readingDictionary1Words.Clear();
                this.readingDictionary2Words.Clear();
                this.readingDictionary3Words.Clear();
                this.readingDictionary4Words.Clear();
                this.readingDictionary5Words.Clear();
                this.readingDictionary6Words.Clear();
                this.readingDictionary7Words.Clear();
                this.readingDictionary8Words.Clear();
                this.readingDictionaryLastWords.Clear();

                this.userReadingDictionary1Words.Clear();
                this.userReadingDictionary2Words.Clear();
                this.userReadingDictionary3Words.Clear();
                this.userReadingDictionary4Words.Clear();
                this.userReadingDictionary5Words.Clear();
                this.userReadingDictionary6Words.Clear();
                this.userReadingDictionary7Words.Clear();
                this.userReadingDictionary8Words.Clear();
                this.userReadingDictionaryLastWords.Clear();
                readingTrieRoot = new ReadingTrieNode();
                normalizedReadingTrieRoot = new ReadingTrieNode();

                this.regExDictionaryWords.Clear();
                this.userRegExDictionaryWords.Clear();

                this.regExSearchDictionaryWords.Clear();
                this.userRegExSearchDictionaryWords.Clear();

                this.englishDictionary.Clear();
                this.userEnglishDictionary.Clear();

                //サーバー辞書
                List<string> dicFiles = new List<string>();
                // Holds at most the total dictionary here.
                List<ZalreLia.Models.Dictionary> allDics = new List<ZalreLia.Models.Dictionary>();

                //総合辞書ファイルパス
                string totalDicFilePath = ZalreLia.Contanst.AppConfig.DictionaryPath.DicPath + "\\" + totalDicFilename;

                //総合辞書を取り込む
                if (System.IO.File.Exists(totalDicFilePath))
                {
                    try
                    {
                        ZalreLia.Models.Dictionary tDic = ZalreLia.Contanst.AppConfig.totalDictionary;
                        ZalreLia.Infrastructure.Storage.XmlManager.Load<ZalreLia.Models.Dictionary>(
                            totalDicFilePath,
                            ref tDic);
                        // Stored back into the shared AppConfig.totalDictionary, as in
                        // InitDictionary.
                        ZalreLia.Contanst.AppConfig.totalDictionary = tDic;

                        allDics.Add(ZalreLia.Contanst.AppConfig.totalDictionary);
                        dicFiles.Add(totalDicFilePath);
                    }
                    catch (Exception exception)
                    {
                        ClsLog.Error(exception);
                    }
                }

                //辞書の各レコードをループ
                for (int i = 0; i < allDics.Count; i++)
                {
                    //辞書マスタデータを引き出し
                    ZalreLia.Models.Dictionary dictionaly = allDics[i];
                    //辞書がONのとき
                    if (dictionaly?.dictionaryGroup?.dictionary != null && dictionaly.dictionaryGroup.enable)
                    {
                        //辞書の各レコードをループ
                        foreach (ZalreLia.Models.DictionaryGroupItem item in dictionaly.dictionaryGroup.dictionary)
                        {
                            // Same filter as InitDictionary, except the reading is only compared
                            // with "".
                            if (item.enable && item.reading != "")
                            {
                                //その他
                                if (item.word.StartsWith("[") && item.word.EndsWith("]"))
                                {
                                    //正規表現
                                    ZalreLia.Models.DictionaryGroupItem i2 = new ZalreLia.Models.DictionaryGroupItem();
                                    i2.word = item.word.Replace("[", "").Replace("]", "");
                                    i2.reading = item.reading;
                                    i2.enable = item.enable;
                                    i2.priority = item.priority;

                                    // Every rule from this method goes to the user tables.
                                    _UpdateRegExDictionary(i2, true);
                                    continue;
                                }

                                if (item.word.StartsWith("{") && item.word.EndsWith("}"))
                                {
                                    //正規表現検索置換
                                    ZalreLia.Models.DictionaryGroupItem i2 = new ZalreLia.Models.DictionaryGroupItem();
                                    i2.word = item.word.Replace("{", "").Replace("}", "");
                                    i2.reading = item.reading;
                                    i2.enable = item.enable;
                                    i2.priority = item.priority;

                                    _UpdateRegExSearchDictionary(i2, true);
                                    continue;
                                }

                                //その他
                                string[] readingCsv = item.reading.Split(',');
                                foreach (var readingItem in readingCsv)
                                {
                                    //単語と読みのセット
                                    ZalreLia.Models.DictionaryGroupItem i2 = new ZalreLia.Models.DictionaryGroupItem();
                                    i2.word = item.word;
                                    i2.reading = readingItem;
                                    i2.enable = item.enable;
                                    i2.priority = item.priority;

                                    if (_IsHiragana(readingItem))
                                    {
                                        //ひらがな指定の場合
                                        //正規化読みをMeCabで行うので ひらがな読み指定 を単語ごとに用意
                                        _UpdateReadingDictionary(i2, true);
                                    }
                                    else
                                    {
                                        //漢字 読み指定
                                        _UpdateReplaceDictionary(i2, true);
                                    }

                                }
                            }
                        }


                    }

                }

                BuildPhraseDict(this.userEnglishDictionary.ToList());

                // ユーザー辞書を反映するため
                ReloadTagger();

            }
            catch (Exception exception)
            {
                ZalreLia.Infrastructure.Logging.ClsLog.Error(exception);
            }
        }

        // フレーズで辞書作る（先頭トークンで索引 / 句読点もトークンとして扱う / 空白は無視）
        private void BuildPhraseDict(List<WordLengthDictionary> Dictionary)
        {
            // Cleared first, so the index holds only the list passed in.
            PhraseDictByFirstWord.Clear();

            // The reading is tokenized into the key and the word is the output. For reading "New
            // York, USA" the key tokens are "New", "York" and "USA", indexed under "new".
            foreach (var dicItem in Dictionary)
            {
                var word = dicItem.word;      // 表示したい値
                var reading = dicItem.reading;      // ここを「フレーズ文字列」

                // フレーズを「トークン列」に分解（句読点もトークン化）
                var tokens = SplitToTokensPreservingPunctuation(reading);

                // 空白トークンは除外（＝無視）
                var keyTokens = new List<string>();
                foreach (var t in tokens)
                {
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    if (RegexPolicy.IsMatch(t, @"^[\.,!\?;:]$")) continue; // 句読点トークンは除外
                    keyTokens.Add(t);
                }

                // A reading made only of spaces or punctuation yields no key and is not indexed.
                if (keyTokens.Count == 0) continue;

                // 先頭トークンで索引（大文字小文字は無視）
                string key = keyTokens[0].ToLowerInvariant();

                if (!PhraseDictByFirstWord.ContainsKey(key))
                    PhraseDictByFirstWord[key] = new List<Candidate>();

                // Several phrases may share a first token; the whole list is tried at match time.
                PhraseDictByFirstWord[key].Add(new Candidate
                {
                    KeyTokens = keyTokens,
                    Value = word
                });
            }
        }


        /// <summary>
        /// 一文字ずつの辞書を更新
        /// </summary>
        /// <param name="item"></param>
        private void _UpdateReplaceDictionary(ZalreLia.Models.DictionaryGroupItem item, bool isUserDictionary = false)
        {
            // Here the reading is the literal text to find; brackets are stripped and the
            // remaining length picks the bucket.
            string readingText = item.reading.Replace("[", "").Replace("]", "");
            int lengh = readingText.Length;
            // Empty readings are dropped, so no empty search string reaches the replace pass.
            if (lengh < 1)
                return;

            //置換辞書項目構築
            WordLengthDictionary wordItem = new WordLengthDictionary();
            wordItem.word = item.word;
            wordItem.reading = readingText;

            // Each length has a user and a server list; the flag picks which set is filled.
            List<WordLengthDictionary> replaceDictionary1 = isUserDictionary ? userReplaceDictionary1Words : replaceDictionary1Words;
            List<WordLengthDictionary> replaceDictionary2 = isUserDictionary ? userReplaceDictionary2Words : replaceDictionary2Words;
            List<WordLengthDictionary> replaceDictionary3 = isUserDictionary ? userReplaceDictionary3Words : replaceDictionary3Words;
            List<WordLengthDictionary> replaceDictionary4 = isUserDictionary ? userReplaceDictionary4Words : replaceDictionary4Words;
            List<WordLengthDictionary> replaceDictionary5 = isUserDictionary ? userReplaceDictionary5Words : replaceDictionary5Words;
            List<WordLengthDictionary> replaceDictionary6 = isUserDictionary ? userReplaceDictionary6Words : replaceDictionary6Words;
            List<WordLengthDictionary> replaceDictionary7 = isUserDictionary ? userReplaceDictionary7Words : replaceDictionary7Words;
            List<WordLengthDictionary> replaceDictionary8 = isUserDictionary ? userReplaceDictionary8Words : replaceDictionary8Words;
            List<WordLengthDictionary> replaceDictionaryLast = isUserDictionary ? userReplaceDictionaryLastWords : replaceDictionaryLastWords;

            int index = -1;
            // Within a bucket an entry with the same reading is overwritten, so the last one
            // loaded wins. "トウキョウ" (5 characters) goes to bucket 5; readings of 9 or more go to
            // Last.
            switch (lengh)
            {
                case 1:
                    index = replaceDictionary1.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        replaceDictionary1.Add(wordItem);
                    }
                    else
                    {
                        replaceDictionary1[index] = wordItem;
                    }
                    break;
                case 2:
                    index = replaceDictionary2.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        replaceDictionary2.Add(wordItem);
                    }
                    else
                    {
                        replaceDictionary2[index] = wordItem;
                    }
                    break;
                case 3:
                    index = replaceDictionary3.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        replaceDictionary3.Add(wordItem);
                    }
                    else
                    {
                        replaceDictionary3[index] = wordItem;
                    }
                    break;
                case 4:
                    index = replaceDictionary4.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        replaceDictionary4.Add(wordItem);
                    }
                    else
                    {
                        replaceDictionary4[index] = wordItem;
                    }
                    break;
                case 5:
                    index = replaceDictionary5.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        replaceDictionary5.Add(wordItem);
                    }
                    else
                    {
                        replaceDictionary5[index] = wordItem;
                    }
                    break;
                case 6:
                    index = replaceDictionary6.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        replaceDictionary6.Add(wordItem);
                    }
                    else
                    {
                        replaceDictionary6[index] = wordItem;
                    }
                    break;
                case 7:
                    index = replaceDictionary7.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        replaceDictionary7.Add(wordItem);
                    }
                    else
                    {
                        replaceDictionary7[index] = wordItem;
                    }
                    break;
                case 8:
                    index = replaceDictionary8.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        replaceDictionary8.Add(wordItem);
                    }
                    else
                    {
                        replaceDictionary8[index] = wordItem;
                    }
                    break;
                default:
                    index = replaceDictionaryLast.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        replaceDictionaryLast.Add(wordItem);
                    }
                    else
                    {
                        replaceDictionaryLast[index] = wordItem;
                    }
                    break;
            }
        }

        /// <summary>
        /// Keyed by first: a repeated first updates the stored second in place, a new one is
        /// appended. Unlike the other tables, first is the text found and second the text put in
        /// its place.
        /// </summary>
        public void SetRealtimeReplaceDictionary(string first, string second)
        {
            WordLengthDictionary wordItem = new WordLengthDictionary();
            wordItem.word = first;
            wordItem.reading = second;

            if (realtimeDictionary.Count == 0)
            {
                realtimeDictionary.Add(wordItem);
                return;
            }

            int index = realtimeDictionary.FindIndex(x => x.word == wordItem.word);
            if (index != -1)
            {
                realtimeDictionary[index].reading = wordItem.reading;
            }
            else
            {
                realtimeDictionary.Add(wordItem);
            }
        }

        /// <summary>
        /// 一文字ずつの辞書を更新
        /// </summary>
        /// <param name="item"></param>
        private void _UpdateReadingDictionary(ZalreLia.Models.DictionaryGroupItem item, bool isUserDictionary = false)
        {
            // Callers only pass readings that _IsHiragana accepted, so there are no brackets and
            // this length equals the stored reading's length.
            int lengh = item.reading.Length;
            if (lengh == 0)
                return;

            //置換辞書項目構築
            WordLengthDictionary wordItem = new WordLengthDictionary();
            wordItem.word = item.word;
            wordItem.reading = item.reading.Replace("[", "").Replace("]", "");
            // The trie is filled before the buckets, and the trie is what reading lookups walk.
            AddReadingToTrie(wordItem.reading, wordItem.word, isUserDictionary);

            List<WordLengthDictionary> readingDictionary1 = isUserDictionary ? userReadingDictionary1Words : readingDictionary1Words;
            List<WordLengthDictionary> readingDictionary2 = isUserDictionary ? userReadingDictionary2Words : readingDictionary2Words;
            List<WordLengthDictionary> readingDictionary3 = isUserDictionary ? userReadingDictionary3Words : readingDictionary3Words;
            List<WordLengthDictionary> readingDictionary4 = isUserDictionary ? userReadingDictionary4Words : readingDictionary4Words;
            List<WordLengthDictionary> readingDictionary5 = isUserDictionary ? userReadingDictionary5Words : readingDictionary5Words;
            List<WordLengthDictionary> readingDictionary6 = isUserDictionary ? userReadingDictionary6Words : readingDictionary6Words;
            List<WordLengthDictionary> readingDictionary7 = isUserDictionary ? userReadingDictionary7Words : readingDictionary7Words;
            List<WordLengthDictionary> readingDictionary8 = isUserDictionary ? userReadingDictionary8Words : readingDictionary8Words;
            List<WordLengthDictionary> readingDictionaryLast = isUserDictionary ? userReadingDictionaryLastWords : readingDictionaryLastWords;


            int index = -1;
            switch (lengh)
            {
                case 1:
                    index = readingDictionary1.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        readingDictionary1.Add(wordItem);
                    }
                    else
                    {
                        readingDictionary1[index] = wordItem;
                    }
                    break;
                case 2:
                    index = readingDictionary2.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        readingDictionary2.Add(wordItem);
                    }
                    else
                    {
                        readingDictionary2[index] = wordItem;
                    }
                    break;
                case 3:
                    index = readingDictionary3.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        readingDictionary3.Add(wordItem);
                    }
                    else
                    {
                        readingDictionary3[index] = wordItem;
                    }
                    break;
                case 4:
                    index = readingDictionary4.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        readingDictionary4.Add(wordItem);
                    }
                    else
                    {
                        readingDictionary4[index] = wordItem;
                    }
                    break;
                case 5:
                    index = readingDictionary5.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        readingDictionary5.Add(wordItem);
                    }
                    else
                    {
                        readingDictionary5[index] = wordItem;
                    }
                    break;
                case 6:
                    index = readingDictionary6.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        readingDictionary6.Add(wordItem);
                    }
                    else
                    {
                        readingDictionary6[index] = wordItem;
                    }
                    break;
                case 7:
                    index = readingDictionary7.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        readingDictionary7.Add(wordItem);
                    }
                    else
                    {
                        readingDictionary7[index] = wordItem;
                    }
                    break;
                case 8:
                    index = readingDictionary8.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        readingDictionary8.Add(wordItem);
                    }
                    else
                    {
                        readingDictionary8[index] = wordItem;
                    }
                    break;
                default:
                    index = readingDictionaryLast.FindIndex(a => a.reading == wordItem.reading);
                    if (index == -1)
                    {
                        readingDictionaryLast.Add(wordItem);
                    }
                    else
                    {
                        readingDictionaryLast[index] = wordItem;
                    }
                    break;
            }
        }


        /// <summary>
        /// Converting to katakana first lets the long-vowel table apply; the result is then turned
        /// back into hiragana. "こーひー" becomes "コーヒー", then "こうヒー" (only "コー" is in the table), then
        /// "こうひー"; "とー" and "とう" both end as "とう".
        /// </summary>
        private string NormalizeReading(string reading)
        {
            string hiragana = Strings.StrConv(
                ReplacePronaunceToRead(Strings.StrConv(reading ?? string.Empty, VbStrConv.Katakana, 1041)),
                VbStrConv.Hiragana,
                1041);

            return hiragana;
        }

        /// <summary>
        /// Follows or creates one node per character and returns the last; each new node's Depth is
        /// its parent's plus one. An empty reading returns the root itself.
        /// </summary>
        private static ReadingTrieNode AddTriePath(ReadingTrieNode root, string reading)
        {
            ReadingTrieNode current = root;
            foreach (char c in reading)
            {
                if (!current.Children.TryGetValue(c, out ReadingTrieNode next))
                {
                    next = new ReadingTrieNode
                    {
                        Depth = current.Depth + 1,
                        Character = c
                    };
                    current.Children.Add(c, next);
                }

                current = next;
            }

            return current;
        }

        /// <summary>
        /// In the exact trie the node keeps one word per source, so a later entry with the same
        /// reading overwrites it. In the normalized trie words are keyed by the original reading,
        /// so "とう" and "とー" reach the same node but stay separate entries, and their words can be
        /// compared at match time.
        /// </summary>
        private void AddReadingToTrie(string reading, string word, bool isUserDictionary)
        {
            ReadingTrieNode node = AddTriePath(readingTrieRoot, reading);
            if (isUserDictionary)
            {
                node.UserWord = word;
            }
            else
            {
                node.ServerWord = word;
            }

            ReadingTrieNode normalizedNode = AddTriePath(normalizedReadingTrieRoot, NormalizeReading(reading));
            Dictionary<string, string> normalizedWords = isUserDictionary
                ? normalizedNode.NormalizedUserWords ?? (normalizedNode.NormalizedUserWords = new Dictionary<string, string>(StringComparer.Ordinal))
                : normalizedNode.NormalizedServerWords ?? (normalizedNode.NormalizedServerWords = new Dictionary<string, string>(StringComparer.Ordinal));
            normalizedWords[reading] = word;
        }


        /// <summary>
        /// 正規表現の辞書を更新
        /// </summary>
        /// <param name="item"></param>
        private void _UpdateRegExDictionary(ZalreLia.Models.DictionaryGroupItem item, bool isUserDictionary = false)
        {
            // For these entries the reading is the pattern; surrounding whitespace is trimmed.
            string pattern = (item.reading ?? "").Trim();
            if (pattern.Length < 1)
                return;

            // The pattern is compiled here only as a check; one that fails to compile drops the
            // entry without logging.
            try
            {
                new Regex(pattern, RegexOptions.None, RegexPolicy.InputTimeout);
            }
            catch (ArgumentException)
            {
                return;
            }

            WordLengthDictionary wordItem = new WordLengthDictionary
            {
                word = item.word,
                reading = pattern,
            };

            List<WordLengthDictionary> regularExpressionDictionary = isUserDictionary ? userRegExDictionaryWords : regExDictionaryWords;

            // Keyed by pattern: a later entry with the same pattern replaces the earlier one.
            int index = regularExpressionDictionary.FindIndex(a => a.reading == wordItem.reading);
            if (index == -1)
            {
                regularExpressionDictionary.Add(wordItem);
            }
            else
            {
                regularExpressionDictionary[index] = wordItem;
            }
        }

        /// <summary>
        /// 正規表現の検索置換辞書を更新
        /// </summary>
        /// <param name="item"></param>
        private void _UpdateRegExSearchDictionary(ZalreLia.Models.DictionaryGroupItem item, bool isUserDictionary = false)
        {
            // The reading has the form "[pattern]>[search]"; "[\d+cm]>[cm]" with word "センチ" turns
            // a single "5cm" into "5センチ".
            var trimmedReading = (item.reading ?? "").Trim();
            if (trimmedReading.Length < 1)
                return;

            RegExSearchDictionaryInfo wordItem = new RegExSearchDictionaryInfo
            {
                replaceWord = item.word
            };

            // Split at the first '>' only, so the search part may contain '>' while the pattern
            // may not.
            var token = trimmedReading.Split(new[] { '>' }, 2);
            if (token.Length != 2)
                return;

            string tokenReg = token[0].Trim();
            string tokenSearchWord = token[1].Trim();

            // Both parts must be bracketed with at least one character inside, or the entry is
            // dropped. Only the outer brackets are removed; inner ones stay part of the text.
            if (!tokenReg.StartsWith("[") || !tokenReg.EndsWith("]") || tokenReg.Length <= 2)
                return;
            if (!tokenSearchWord.StartsWith("[") || !tokenSearchWord.EndsWith("]") || tokenSearchWord.Length <= 2)
                return;

            tokenReg = tokenReg.Substring(1, tokenReg.Length - 2);
            tokenSearchWord = tokenSearchWord.Substring(1, tokenSearchWord.Length - 2);

            try
            {
                new Regex(tokenReg, RegexOptions.None, RegexPolicy.InputTimeout);
            }
            catch (ArgumentException)
            {
                return;
            }

            wordItem.reg = tokenReg;
            wordItem.searchWord = tokenSearchWord;

            List<RegExSearchDictionaryInfo> regularExpressionSearchDictionary = isUserDictionary ? userRegExSearchDictionaryWords : regExSearchDictionaryWords;

            // Keyed by pattern and search together, the same key ReplaceDictionaryInternal uses to
            // let user rules mask server ones.
            int index = regularExpressionSearchDictionary.FindIndex(a => a.reg == wordItem.reg && a.searchWord == wordItem.searchWord);
            if (index == -1)
            {
                regularExpressionSearchDictionary.Add(wordItem);
            }
            else
            {
                regularExpressionSearchDictionary[index] = wordItem;
            }
        }

        /// <summary>
        /// Gathers the non-empty readings of the given lists into a set, used to skip server
        /// replacements whose reading a user entry also defines.
        /// </summary>
        private static HashSet<string> GetReplacementReadings(params List<WordLengthDictionary>[] lists)
        {
            HashSet<string> readings = new HashSet<string>();
            foreach (List<WordLengthDictionary> list in lists)
            {
                foreach (WordLengthDictionary item in list)
                {
                    if (!String.IsNullOrEmpty(item?.reading))
                    {
                        readings.Add(item.reading);
                    }
                }
            }

            return readings;
        }

        /// <summary>
        /// Each item whose reading occurs in the current result replaces every occurrence and
        /// records its word in words. Items run in list order, each seeing the text left by the
        /// ones before. Once a word is recorded, no item producing it replaces anything again: with
        /// "トウキョウ" and "トーキョー" both mapped to "東京", "トウキョウとトーキョー" becomes "東京とトーキョー".
        /// </summary>
        private static void ApplyReplacementList(ref string result, ref List<string> words, List<WordLengthDictionary> source, HashSet<string> skipReadings = null)
        {
            foreach (WordLengthDictionary item in source)
            {
                if (item == null)
                    continue;
                if (skipReadings != null && skipReadings.Contains(item.reading))
                    continue;
                if (result.Contains(item.reading) && !words.Contains(item.word))
                {
                    result = result.Replace(item.reading, item.word);
                    words.Add(item.word);
                }
            }
        }

        /// <summary>
        /// Runs three passes in fixed order: literal replacements, regex rules, regex search rules.
        /// In each, server entries run first when included, skipping those whose key a user entry
        /// also has, then user entries. words is shared by all passes and with the caller, so a
        /// word recorded earlier, even in an earlier call, blocks later rules that produce it.
        /// </summary>
        private string ReplaceDictionaryInternal(
            string content,
            ref List<string> words,
            bool includeServerDictionary,
            bool useReplacement = true,
            bool useRegularExpression = true,
            bool useRegularExpressionSearch = true)
        {
            string result = content;

            if (words == null)
                words = new List<string>();
            // Copy used to restore words if any pattern times out.
            List<string> wordsSnapshot = new List<string>(words);

            try
            {

                // The user key sets are built on each call from the current lists.
                HashSet<string> userReplacementReadings = GetReplacementReadings(
                    userReplaceDictionary1Words,
                    userReplaceDictionary2Words,
                    userReplaceDictionary3Words,
                    userReplaceDictionary4Words,
                    userReplaceDictionary5Words,
                    userReplaceDictionary6Words,
                    userReplaceDictionary7Words,
                    userReplaceDictionary8Words,
                    userReplaceDictionaryLastWords);
                HashSet<string> userRegularExpressionPatterns = new HashSet<string>(
                    userRegExDictionaryWords.Select(x => x.reading));
                // Key is reg + ">" + searchWord, the same form built for each server rule below.
                HashSet<string> userRegularExpressionSearchPatterns = new HashSet<string>(
                    userRegExSearchDictionaryWords.Select(x => x.reg + ">" + x.searchWord));

                if (useReplacement)
                {
                    if (includeServerDictionary)
                    {
                        // Buckets run from the shortest reading to the longest.
                        ApplyReplacementList(ref result, ref words, replaceDictionary1Words, userReplacementReadings);
                        ApplyReplacementList(ref result, ref words, replaceDictionary2Words, userReplacementReadings);
                        ApplyReplacementList(ref result, ref words, replaceDictionary3Words, userReplacementReadings);
                        ApplyReplacementList(ref result, ref words, replaceDictionary4Words, userReplacementReadings);
                        ApplyReplacementList(ref result, ref words, replaceDictionary5Words, userReplacementReadings);
                        ApplyReplacementList(ref result, ref words, replaceDictionary6Words, userReplacementReadings);
                        ApplyReplacementList(ref result, ref words, replaceDictionary7Words, userReplacementReadings);
                        ApplyReplacementList(ref result, ref words, replaceDictionary8Words, userReplacementReadings);
                        ApplyReplacementList(ref result, ref words, replaceDictionaryLastWords, userReplacementReadings);
                    }

                    ApplyReplacementList(ref result, ref words, userReplaceDictionary1Words);
                    ApplyReplacementList(ref result, ref words, userReplaceDictionary2Words);
                    ApplyReplacementList(ref result, ref words, userReplaceDictionary3Words);
                    ApplyReplacementList(ref result, ref words, userReplaceDictionary4Words);
                    ApplyReplacementList(ref result, ref words, userReplaceDictionary5Words);
                    ApplyReplacementList(ref result, ref words, userReplaceDictionary6Words);
                    ApplyReplacementList(ref result, ref words, userReplaceDictionary7Words);
                    ApplyReplacementList(ref result, ref words, userReplaceDictionary8Words);
                    ApplyReplacementList(ref result, ref words, userReplaceDictionaryLastWords);
                }

                if (useRegularExpression)
                {
                    if (includeServerDictionary)
                    {
                        foreach (WordLengthDictionary wordItem in regExDictionaryWords)
                        {
                            try
                            {
                                if (userRegularExpressionPatterns.Contains(wordItem.reading))
                                    continue;
                                string pattern = wordItem.reading;
                                // word is used as a replacement pattern, so "$1" in it inserts the
                                // first group of the match.
                                if (Regex.IsMatch(result, pattern, RegexOptions.None, RegexPolicy.InputTimeout) && !words.Contains(wordItem.word))
                                {
                                    result = Regex.Replace(result, pattern, wordItem.word, RegexOptions.None, RegexPolicy.InputTimeout);
                                    words.Add(wordItem.word);
                                }
                            }
                            catch (RegexMatchTimeoutException)
                            {
                                // A timeout is rethrown so the outer handler can undo the whole
                                // call; a pattern that throws ArgumentException is skipped, and
                                // other errors are logged and skipped.
                                throw;
                            }
                            catch (ArgumentException)
                            {
                                continue;
                            }
                            catch (Exception exception)
                            {
                                ClsLog.Error(exception);
                                continue;
                            }
                        }
                    }

                    foreach (WordLengthDictionary wordItem in userRegExDictionaryWords)
                    {
                        try
                        {
                            string pattern = wordItem.reading;
                            if (Regex.IsMatch(result, pattern, RegexOptions.None, RegexPolicy.InputTimeout) && !words.Contains(wordItem.word))
                            {
                                result = Regex.Replace(result, pattern, wordItem.word, RegexOptions.None, RegexPolicy.InputTimeout);
                                words.Add(wordItem.word);
                            }
                        }
                        catch (RegexMatchTimeoutException)
                        {
                            throw;
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }
                        catch (Exception exception)
                        {
                            ClsLog.Error(exception);
                            continue;
                        }
                    }

                }

                if (useRegularExpressionSearch)
                {
                    if (includeServerDictionary)
                    {
                        foreach (RegExSearchDictionaryInfo wordItem in regExSearchDictionaryWords)
                        {
                            try
                            {
                                if (userRegularExpressionSearchPatterns.Contains(wordItem.reg + ">" + wordItem.searchWord))
                                    continue;
                                string reg = wordItem.reg;
                                // Matches are taken from the text as already changed by every
                                // earlier rule.
                                MatchCollection matches = Regex.Matches(result, reg, RegexOptions.None, RegexPolicy.InputTimeout);
                                if (matches.Count > 0)
                                {
                                    for (int matchIndex = 0; matchIndex < matches.Count; matchIndex++)
                                    {
                                        // Once the first replacement records replaceWord, the
                                        // remaining matches of this rule change nothing.
                                        if (!words.Contains(wordItem.replaceWord))
                                        {
                                            string str = matches[matchIndex].Value.Replace(wordItem.searchWord, wordItem.replaceWord);
                                            // Each match of reg is rewritten from its own text, so
                                            // different matches keep their own values.
                                            result = Regex.Replace(result, reg, m => m.Value.Replace(wordItem.searchWord, wordItem.replaceWord), RegexOptions.None, RegexPolicy.InputTimeout);
                                            words.Add(wordItem.replaceWord);
                                        }
                                    }
                                }
                            }
                            catch (RegexMatchTimeoutException)
                            {
                                throw;
                            }
                            catch (ArgumentException)
                            {
                                continue;
                            }
                            catch (Exception exception)
                            {
                                ClsLog.Error(exception);
                                continue;
                            }
                        }
                    }

                    foreach (RegExSearchDictionaryInfo wordItem in userRegExSearchDictionaryWords)
                    {
                        try
                        {
                            string reg = wordItem.reg;
                            MatchCollection matches = Regex.Matches(result, reg, RegexOptions.None, RegexPolicy.InputTimeout);
                            if (matches.Count > 0)
                            {
                                for (int matchIndex = 0; matchIndex < matches.Count; matchIndex++)
                                {
                                    if (!words.Contains(wordItem.replaceWord))
                                    {
                                        string str = matches[matchIndex].Value.Replace(wordItem.searchWord, wordItem.replaceWord);
                                        result = Regex.Replace(result, reg, m => m.Value.Replace(wordItem.searchWord, wordItem.replaceWord), RegexOptions.None, RegexPolicy.InputTimeout);
                                        words.Add(wordItem.replaceWord);
                                    }
                                }
                            }
                        }
                        catch (RegexMatchTimeoutException)
                        {
                            throw;
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }
                        catch (Exception exception)
                        {
                            ClsLog.Error(exception);
                            continue;
                        }
                    }

                }

            }
            catch (RegexMatchTimeoutException)
            {
                // Any timeout discards the whole call: words returns to its state on entry and the
                // original content is returned.
                words.Clear();
                words.AddRange(wordsSnapshot);
                return content;
            }
            catch (Exception exception)
            {
                // Other errors are logged and the text as changed so far is returned, with words
                // keeping what was recorded.
                ZalreLia.Infrastructure.Logging.ClsLog.Error(exception);
            }

            return result;
        }

        /// <summary>
        /// Applies server and user tables; see ReplaceDictionaryInternal.
        /// </summary>
        public string ReplaceDictionary(string content, ref List<string> words, bool useReplacement = true, bool useRegularExpression = true, bool useRegularExpressionSearch = true)
        {
            return ReplaceDictionaryInternal(content, ref words, true, useReplacement, useRegularExpression, useRegularExpressionSearch);
        }

        /// <summary>
        /// Applies user tables only; server entries are ignored.
        /// </summary>
        public string ReplaceDictionaryOnlyUser(string content, ref List<string> words, bool useReplacement = true, bool useRegularExpression = true, bool useRegularExpressionSearch = true)
        {
            return ReplaceDictionaryInternal(content, ref words, false, useReplacement, useRegularExpression, useRegularExpressionSearch);
        }

        /// <summary>
        /// Swaps each realtime word for its paired reading in insertion order and adds the reading
        /// to words for every hit. words is not consulted, so every matching entry applies.
        /// </summary>
        public string RealtimeReplaceDictionary(string content, ref List<string> words)
        {
            string result = content;

            if (words == null)
                words = new List<string>();

            try
            {
                if (realtimeDictionary.Count != 0)
                {
                    foreach (WordLengthDictionary wordItem in realtimeDictionary)
                    {
                        if (result.Contains(wordItem.word))
                        {
                            result = result.Replace(wordItem.word, wordItem.reading);
                            words.Add(wordItem.reading);
                        }
                    }
                }
            } catch (Exception exception)
            {
                ZalreLia.Infrastructure.Logging.ClsLog.Error(exception);
            }

            return result;
        }


        /// <summary>
        /// A null text throws; on a match timeout the whole text comes back as one token, so the
        /// joined tokens still equal the input.
        /// </summary>
        public static List<string> SplitToTokensPreservingPunctuation(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));

            try
            {
                var matches = TokenRegex.Matches(text);
                var tokens = new List<string>(matches.Count);
                foreach (Match m in matches)
                {
                    tokens.Add(m.Value);
                }

                return tokens;
            }
            catch (RegexMatchTimeoutException)
            {
                return new List<string> { text };
            }
        }

        // ★フレーズ置換
        public string ReplaceEnglishDictionaryByPhrase(string input)
        {
            // 句読点を残した上で入力をトークン列へ変換
            var tokens = SplitToTokensPreservingPunctuation(input);
            // The output is rebuilt token by token; only tokens that begin a matched phrase are
            // changed.
            var output = "";
            int i = 0;

            while (i < tokens.Count)
            {
                var t = tokens[i];

                // 空白トークンはそのまま出力
                if (RegexPolicy.IsMatch(WhiteRegex, t))
                {
                    output += t;
                    i++;
                    continue;
                }

                var key = t.ToLowerInvariant();

                // Tokens that start no indexed phrase are copied through unchanged.
                if (!PhraseDictByFirstWord.TryGetValue(key, out var candidates) || candidates == null)
                {
                    output += t;
                    i++;
                    continue;
                }

                // 最長一致（空白は無視して一致させる）
                string best = "";
                int bestConsumed = 0; // input 側のトークン消費数（空白も含む）

                foreach (var cand in candidates)
                {
                    // Walks the input from the current token, skipping whitespace tokens and
                    // comparing the rest one by one with the candidate's key tokens. Input
                    // punctuation is compared, not skipped, so "New, York" does not match key "New
                    // York".
                    int p = i;
                    int matched = 0;

                    // The loop stops once every key token has matched, so whitespace after the
                    // last one is left for the next round.
                    while (p < tokens.Count && matched < cand.KeyTokens.Count)
                    {
                        var tok = tokens[p];

                        // input 側の空白は「無視」なのでスキップ
                        if (string.IsNullOrWhiteSpace(tok))
                        {
                            p++;
                            continue;
                        }

                        // トークン一致（大文字小文字は無視）
                        if (!string.Equals(cand.KeyTokens[matched], tok, StringComparison.OrdinalIgnoreCase))
                            break;

                        p++;
                        matched++;
                    }

                    // cand.KeyTokens を最後まで照合できた（=この候補が一致）
                    if (matched == cand.KeyTokens.Count)
                    {
                        int consumed = p - i; // 今回消費したトークン数（空白含む）
                        // The candidate that consumes the most input tokens wins; on a tie the
                        // later one does. With candidates "new" and "new york" and input "new york
                        // city", the tokens are "new", " ", "york", " ", "city"; the first
                        // consumes 1, the second 3, so the second's value is written and i moves
                        // to the space before "city".
                        if (consumed > bestConsumed)
                        {
                            best = cand.Value ?? "";
                            bestConsumed = consumed;
                        }
                        else if (consumed == bestConsumed)
                        {
                            // 同じ消費数なら後の候補で上書き
                            best = cand.Value ?? "";
                        }
                    }
                }

                // A matched candidate is written even when its value is empty, which deletes the
                // matched tokens.
                if (bestConsumed > 0)
                {
                    output += best;
                    i += bestConsumed;   // 消費したトークン分進める
                }
                else
                {
                    output += t;
                    i++;
                }
            }

            return output;
        }

        /// <summary>
        /// Greedy pass from left to right: at each token the tries are asked for the longest
        /// dictionary reading spelled by the following token readings. On a hit the joined tokens
        /// are written as the dictionary word and the word is added to results; otherwise the
        /// token's surface is kept. The returned string is always empty; results come back through
        /// the ref and out parameters.
        /// </summary>
        private string ReadDictionaryInternal(List<WordsResult> words, ref string newWord, ref string newReading, ref List<string> results, bool includeServerDictionary, out int longestMatchedReadingLength, out bool needsNBestFallback)
        {
            String response = String.Empty;
            newWord = String.Empty;
            longestMatchedReadingLength = 0;
            needsNBestFallback = false;
            StringBuilder pronunciationBuilder = new StringBuilder();
            try
            {
                int index = 0;
                while (index < words.Count)
                {
                    string resultWord = words[index].word ?? string.Empty;
                    int joinNum = 1;
                    int matchedReadingLength;
                    bool unresolvedLongerPrefix;
                    string matchedWord = _GetLongestReadingDictionaryMatch(words, index, ref joinNum, includeServerDictionary, out matchedReadingLength, out unresolvedLongerPrefix);
                    // The deepest trie match anywhere in this parse, used to rank alternative
                    // parses.
                    longestMatchedReadingLength = Math.Max(longestMatchedReadingLength, matchedReadingLength);
                    // Set if any step ran into a longer entry that this tokenization could not
                    // complete.
                    needsNBestFallback |= unresolvedLongerPrefix;
                    int consumedCount = 1;
                    if (!string.IsNullOrEmpty(matchedWord))
                    {
                        resultWord = matchedWord;
                        results.Add(resultWord);
                        // Keeps consumption inside the list if the match reports a count that
                        // would run past its end.
                        if (joinNum < 1 || index + joinNum > words.Count)
                        {
                            joinNum = 1;
                        }
                        consumedCount = joinNum;
                    }
                    else
                    {
                        consumedCount = 1;
                    }
                    // For tokens 東, 京, へ read とう, きょう, へ and an entry reading とうきょう, the first
                    // step joins two tokens, so newWord gets the entry's word then へ and
                    // newReading becomes とうきょう|へ.
                    newWord += resultWord;
                    for (int offset = 0; offset < consumedCount; offset++)
                    {
                        pronunciationBuilder.Append(words[index + offset].reading ?? string.Empty);
                    }
                    if (index + consumedCount < words.Count)
                    {
                        pronunciationBuilder.Append("|");
                    }
                    index += consumedCount;
                }
                newReading = pronunciationBuilder.ToString();
            }
            catch (Exception exception)
            {
                // newReading is assigned only after the loop, so on an error it keeps the value
                // passed in while newWord and results hold what was built so far.
                ClsLog.Error(exception);
            }

            return response;
        }

        public string ReadDictionary(List<WordsResult> words, ref string newWord, ref string newReading, ref List<string> results)
        {
            return ReadDictionaryWithNBestFallback(words, ref newWord, ref newReading, ref results, true);
        }

        public string ReadDictionaryOnlyUser(List<WordsResult> words, ref string newWord, ref string newReading, ref List<string> results)
        {
            return ReadDictionaryWithNBestFallback(words, ref newWord, ref newReading, ref results, false);
        }

        /// <summary>
        /// Reads the given tokens first. When that pass flags a cut-off longer entry, the surfaces
        /// are joined, re-parsed through MeCab's N-best list, and each parse is read again. A parse
        /// replaces the current best only if its longest match is strictly longer, so ties keep the
        /// original tokens. Every run starts from a copy of the incoming results, so entries added
        /// by rejected runs are discarded; a null results comes back as a new list.
        /// </summary>
        private string ReadDictionaryWithNBestFallback(List<WordsResult> words, ref string newWord, ref string newReading, ref List<string> results, bool includeServerDictionary)
        {
            List<string> snapshot = results == null ? new List<string>() : new List<string>(results);
            List<string> workingResults = new List<string>(snapshot);
            string bestNewWord = String.Empty;
            string bestNewReading = String.Empty;
            int bestLongestMatch;
            bool needsNBestFallback;
            string response = ReadDictionaryInternal(words, ref bestNewWord, ref bestNewReading, ref workingResults, includeServerDictionary, out bestLongestMatch, out needsNBestFallback);

            if (needsNBestFallback)
            {
                // Surfaces are joined without separators; spaces inside them become the parse
                // marker in MecabExecuteNBest.
                string transcript = String.Concat(words.Select(word => word.word ?? string.Empty));
                bool error;
                // The error flag is not read; a failed parse gives an empty list and the first
                // reading stands.
                List<List<WordsResult>> alternatives = MecabExecuteNBest(transcript, MAX_MECAB_NBEST_CANDIDATES, out error);
                foreach (List<WordsResult> alternative in alternatives)
                {
                    List<string> alternativeResults = new List<string>(snapshot);
                    string alternativeWord = String.Empty;
                    string alternativeReading = String.Empty;
                    int alternativeLongestMatch;
                    bool _;
                    string alternativeResponse = ReadDictionaryInternal(alternative, ref alternativeWord, ref alternativeReading, ref alternativeResults, includeServerDictionary, out alternativeLongestMatch, out _);
                    if (alternativeLongestMatch > bestLongestMatch)
                    {
                        response = alternativeResponse;
                        bestNewWord = alternativeWord;
                        bestNewReading = alternativeReading;
                        workingResults = alternativeResults;
                        bestLongestMatch = alternativeLongestMatch;
                    }
                }
            }
            newWord = bestNewWord;
            newReading = bestNewReading;
            results = workingResults;
            return response;
        }

        /// <summary>
        /// Walks both tries together, one token per step, for at most MAX_READING_JOIN_WORD_COUNT
        /// tokens. A reading with commas offers each part as an alternative, so several nodes can
        /// be live at once. A word found at a step ends the match at that token, and later steps
        /// overwrite it, so the longest match wins and joinNum counts its tokens. The walk stops at
        /// a token without a reading or when neither trie can advance.
        /// </summary>
        private string _GetLongestReadingDictionaryMatch(List<WordsResult> words, int startIndex, ref int joinNum, bool includeServerDictionary, out int matchedReadingLength, out bool hasUnresolvedLongerPrefix)
        {
            joinNum = 1;
            matchedReadingLength = 0;
            hasUnresolvedLongerPrefix = false;
            string response = String.Empty;
            List<ReadingTrieNode> exactNodes = new List<ReadingTrieNode> { readingTrieRoot };
            List<ReadingTrieNode> normalizedNodes = new List<ReadingTrieNode> { normalizedReadingTrieRoot };
            int maximumEndIndex = Math.Min(words.Count, startIndex + MAX_READING_JOIN_WORD_COUNT);

            for (int currentIndex = startIndex; currentIndex < maximumEndIndex; currentIndex++)
            {
                // A token with an empty reading, such as a space token from CreateWordsResult,
                // ends the walk.
                string[] alternatives = (words[currentIndex].reading ?? string.Empty)
                    .Split(',')
                    .Where(reading => !String.IsNullOrEmpty(reading))
                    .ToArray();
                if (alternatives.Length == 0)
                {
                    break;
                }

                List<ReadingTrieNode> nextExactNodes = AdvanceReadingNodes(exactNodes, alternatives);
                List<ReadingTrieNode> nextNormalizedNodes = AdvanceReadingNodes(normalizedNodes, alternatives, true);
                // The flag is set only if at least one token matched and some live node still had
                // children, meaning an entry longer than this parse allows. With entry "とうきょうと"
                // and tokens read "とうきょう" and "とは", the second step fails at a node with child
                // "と", so a parse splitting "と" from "は" may be tried.
                if (nextExactNodes.Count == 0 && nextNormalizedNodes.Count == 0)
                {
                    hasUnresolvedLongerPrefix = currentIndex > startIndex
                        && exactNodes.Concat(normalizedNodes).Any(node => node.Children.Count > 0);
                    break;
                }

                string matchedWord = null;
                int matchedDepth = 0;
                // The exact trie is tried first; at each node the user word comes before the
                // server word, which counts only when includeServerDictionary is set.
                foreach (ReadingTrieNode node in nextExactNodes)
                {
                    matchedWord = node.UserWord;
                    if (String.IsNullOrEmpty(matchedWord) && includeServerDictionary)
                    {
                        matchedWord = node.ServerWord;
                    }

                    if (!String.IsNullOrEmpty(matchedWord))
                    {
                        matchedDepth = node.Depth;
                        break;
                    }
                }

                // The normalized trie is consulted only when the exact trie found nothing. User
                // words take precedence, and a hit counts only when exactly one distinct word
                // remains, so readings that normalize alike but map to different words give no
                // match.
                if (String.IsNullOrEmpty(matchedWord))
                {
                    string[] userMatches = nextNormalizedNodes
                        .SelectMany(node => node.NormalizedUserWords?.Values ?? Enumerable.Empty<string>())
                        .Distinct(StringComparer.Ordinal)
                        .ToArray();
                    string[] matches = userMatches.Length > 0
                        ? userMatches
                        : includeServerDictionary
                        ? nextNormalizedNodes
                            .SelectMany(node => node.NormalizedServerWords?.Values ?? Enumerable.Empty<string>())
                            .Distinct(StringComparer.Ordinal)
                            .ToArray()
                        : Array.Empty<string>();
                    if (matches.Length == 1)
                    {
                        matchedWord = matches[0];
                        // In the normalized trie, depth counts normalized characters.
                        matchedDepth = nextNormalizedNodes.Max(node => node.Depth);
                    }
                }

                if (!String.IsNullOrEmpty(matchedWord))
                {
                    response = matchedWord;
                    joinNum = currentIndex - startIndex + 1;
                    matchedReadingLength = matchedDepth;
                }

                exactNodes = nextExactNodes;
                normalizedNodes = nextNormalizedNodes;
            }

            return response;
        }

        /// <summary>
        /// Moves every live node along every alternative reading and returns the nodes reached,
        /// each once. In the normalized trie the previous character is normalized together with the
        /// token, so a long mark at the start of a token still becomes a vowel: after "と", token
        /// "ー" is normalized as "とー" to "とう", and dropping the leading "と" leaves "う" to walk.
        /// </summary>
        private List<ReadingTrieNode> AdvanceReadingNodes(List<ReadingTrieNode> nodes, IEnumerable<string> alternatives, bool normalize = false)
        {
            HashSet<ReadingTrieNode> nextNodes = new HashSet<ReadingTrieNode>();
            foreach (ReadingTrieNode node in nodes)
            {
                foreach (string alternative in alternatives)
                {
                    string normalizedAlternative = normalize
                        ? node.Depth == 0
                            ? NormalizeReading(alternative)
                            : NormalizeReading(node.Character + alternative).Substring(1)
                        : alternative;
                    ReadingTrieNode nextNode = TraverseReadingTrie(node, normalizedAlternative);
                    if (nextNode != null)
                    {
                        nextNodes.Add(nextNode);
                    }
                }
            }

            return nextNodes.ToList();
        }

        /// <summary>
        /// Returns null as soon as a character has no child; an empty reading returns the start
        /// node.
        /// </summary>
        private static ReadingTrieNode TraverseReadingTrie(ReadingTrieNode startNode, string reading)
        {
            ReadingTrieNode current = startNode;
            foreach (char c in reading)
            {
                if (!current.Children.TryGetValue(c, out current))
                {
                    return null;
                }
            }

            return current;
        }

        /// <summary>
        /// 空でない場合、単語がひらかな読み
        /// </summary>
        private bool _IsHiragana(string str)
        {
            // Accepts only hiragana, "ー" and "゠", and also the empty string; decides whether an
            // entry goes to the reading tables or the replace tables.
            return RegexPolicy.IsMatch(str, @"^[\p{IsHiragana}\u30FC\u30A0]*$");
        }



        /// <summary>
        /// 喋った内容を単語に区切って、文字マスタに登録する
        /// </summary>
        /// <param name="transcript"></param>
        /// <returns></returns>
        public System.Collections.Generic.List<WordsResult> MecabExecute(string transcript, out bool error) {
            // Half-width spaces become "＿" before parsing, and CreateWordsResult turns them back
            // into spaces.
            string parseText = (transcript ?? string.Empty).Replace(" ", "＿");
            bool hasError = false;
            List<WordsResult> results = new List<WordsResult>();
            try
            {
                lock (taggerLock)
                {
                    // Without a tagger the result is empty and error is false, just as for an
                    // empty transcript.
                    if (disposed || tagger == null)
                    {
                        error = false;
                        return results;
                    }

                    //文字マスタの変数初期化
                    foreach (MeCabNode node in tagger.ParseToNodes(parseText))
                    {
                        if (node.CharType > 0)
                        {
                            results.Add(CreateWordsResult(node));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A parse error is logged; the tokens read so far are returned with error set.
                ZalreLia.Infrastructure.Logging.ClsLog.Error(exception);
                hasError = true;
            }
            error = hasError;
            return results;
        }

        /// <summary>
        /// Collects up to maxCandidates N-best parses, dropping empty and repeated ones. The
        /// lattice level is set to One for this parse and restored in finally, so MecabExecute
        /// keeps the level it had.
        /// </summary>
        private List<List<WordsResult>> MecabExecuteNBest(string transcript, int maxCandidates, out bool error)
        {
            string parseText = (transcript ?? string.Empty).Replace(" ", "＿");
            List<List<WordsResult>> results = new List<List<WordsResult>>();
            HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
            bool hasError = false;
            try
            {
                lock (taggerLock)
                {
                    if (disposed || tagger == null || maxCandidates < 1)
                    {
                        error = false;
                        return results;
                    }

                    MeCabLatticeLevel previousLatticeLevel = tagger.LatticeLevel;
                    try
                    {
                        tagger.LatticeLevel = MeCabLatticeLevel.One;
                        int candidateIndex = 0;
                        foreach (MeCabNode rootNode in tagger.ParseNBestToNode(parseText))
                        {
                            // Counted before repeats are removed, so repeated parses use up the
                            // budget.
                            candidateIndex++;
                            List<WordsResult> candidate = new List<WordsResult>();
                            for (MeCabNode node = rootNode; node != null; node = node.Next)
                            {
                                if (node.CharType > 0)
                                {
                                    candidate.Add(CreateWordsResult(node));
                                }
                            }

                            // A parse is identified by each token's surface and reading, joined
                            // with control characters as separators.
                            string signature = String.Join(
                                "\u001F",
                                candidate.Select(word => word.word + "\u001E" + word.reading));
                            if (candidate.Count > 0 && visited.Add(signature))
                            {
                                results.Add(candidate);
                            }

                            if (candidateIndex >= maxCandidates)
                            {
                                break;
                            }
                        }
                    }
                    finally
                    {
                        tagger.LatticeLevel = previousLatticeLevel;
                    }
                }
            }
            catch (Exception exception)
            {
                ZalreLia.Infrastructure.Logging.ClsLog.Error(exception);
                hasError = true;
            }
            error = hasError;
            return results;
        }

        /// <summary>
        /// Turns a MeCab node into a WordsResult. The feature string is split on commas: field 0 is
        /// the part of speech, field 7 the reading and field 8 the pronunciation, each passed
        /// through ReplacePronaunceToRead and converted to hiragana. A missing reading falls back
        /// to the surface, a missing pronunciation to the reading.
        /// </summary>
        private WordsResult CreateWordsResult(MeCabNode node)
        {
            //文字マスタリングに登録
            string[] feature = node.Feature.Split(',');
            WordsResult item = new WordsResult()
            {
                word = node.Surface,
                partOfSpeech = feature[0],
            };

            //文字マスタ「読み」登録
            if (feature.Length > 7)
            {
                // Long marks are rewritten while still in katakana: "コーヒー" becomes "こうヒー", then
                // "こうひー".
                item.reading = Strings.StrConv(ReplacePronaunceToRead(feature[7]), VbStrConv.Hiragana, 1041);
            }
            else
            {
                item.reading = Strings.StrConv(ReplacePronaunceToRead(node.Surface), VbStrConv.Hiragana, 1041);
            }

            //文字マスタ「発音」登録
            if (feature.Length > 8)
            {
                item.pronunciation = Strings.StrConv(ReplacePronaunceToRead(feature[8]), VbStrConv.Hiragana, 1041);
            }
            else
            {
                item.pronunciation = item.reading;
            }

            // The space marker becomes a real space with empty readings, which ends any reading
            // match at that token.
            if (item.word == "＿")
            {
                item.word = " ";
                item.reading = "";
                item.pronunciation = "";
            }
            else if (item.word?.Contains("＿") == true)
            {
                item.word = item.word.Replace("＿", " ");
                item.reading = (item.reading ?? String.Empty).Replace("＿", "");
                item.pronunciation = (item.pronunciation ?? String.Empty).Replace("＿", "");
            }

            return item;
        }


        /// <summary>
        /// 「ー」段入力にする置き換え
        /// </summary>
        public string ReplacePronaunceToRead(string reading)
        {
            // null becomes ""; when the text has no long mark, the table is not scanned.
            string r = reading ?? "";
            if (r.Contains("ー"))
            {
                // Rows apply in order, each seeing the result of the ones before.
                for (int i = 0; i < replacePronaunceWords.GetLength(0); i++)
                {
                    string before = replacePronaunceWords[i, 0];
                    string after = replacePronaunceWords[i, 1];
                    if (!string.IsNullOrEmpty(before))
                    {
                        r = r.Replace(before, after);
                    }
                }
            }
            return r;
        }





        /// <summary>
        /// 訂正数値
        /// </summary>
        /// <param name="words"></param>
        /// <returns></returns>
        public List<WordsResult> UnitCorrection(List<WordsResult> words)
        {

            // The list is copied, but the WordsResult objects are shared, so the changes below
            // also appear in the caller's list.
            List<WordsResult> result = new List<WordsResult>(words);
            try
            {
                // Starts at 1 because each unit token looks at the token before it.
                for (int i = 1; i < result.Count; i++)
                {
                    //項目が数値のとき
                    string subjectword = result[i].word;
                    // Exact, case-sensitive match against "cm", "CM", "m" and "g".
                    if (UNIT_CORRECTION_SUBJECT.Contains(subjectword))
                    {
                        String prefWord = result[i - 1].word;
                        // A preceding token of even length is split in half; when both halves
                        // parse to the same integer, it keeps one half. "1010" before "cm" becomes
                        // "10" and "100100" becomes "100"; "1020" and odd lengths such as "101"
                        // are left alone.
                        if (prefWord.Length % 2 == 0)
                        {
                            String firstNumber = prefWord.Substring(0, prefWord.Length / 2);
                            String secondNumber = prefWord.Substring(prefWord.Length / 2, prefWord.Length - (prefWord.Length / 2));
                            int firstNum = -1;
                            int secondNum = -1;
                            if (System.Int32.TryParse(firstNumber, out firstNum) && System.Int32.TryParse(secondNumber, out secondNum) && firstNum == secondNum)
                            {
                                result[i - 1].word = firstNumber;
                                // The reading is set to the digits as well, not to a kana reading.
                                result[i - 1].reading = firstNumber;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An error is logged and the list is returned with the changes made so far.
                ZalreLia.Infrastructure.Logging.ClsLog.Error(e);
            }
            return result;
        }
    }
}
