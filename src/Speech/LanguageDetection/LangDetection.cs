/*
 * Static entry point that holds three detectors, one per converter, and answers detection requests
 * with a flag, a name key or a heading. Init1 to Init3 may be called first to choose the converter
 * and profile path. Otherwise the GetLang1 and GetCode methods create the detector on demand with
 * a default converter and the configured path. A failed creation is logged and leaves the detector
 * null, so the getters fall back to Japanese. GetCode2 reports Arabic script before any detection
 * runs.
 */
using System;
using System.IO;
using System.Linq;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Speech.LanguageDetection;

/// <summary>
/// 语言鉴别
/// </summary>
public static class LangDetection
{
    /// <summary>
    /// 无法识别时返回日语。
    /// </summary>
    private const string DefaultIso6393Code = "jpn";
    /// <summary>
    /// 初始化线程锁
    /// </summary>
    private static readonly object _initLock = new object();
    /// <summary>
    /// DetectorNTC1
    /// </summary>
    private static LangDetectorNTC? _detector1;
    /// <summary>
    /// DetectorNTC2
    /// </summary>
    private static LangDetectorNTC? _detector2;
    /// <summary>
    /// DetectorNTC3
    /// </summary>
    private static LangDetectorNTC? _detector3;

    /// <summary>
    /// Init
    /// </summary>
    /// <param name="converter">選択された言語</param>
    /// <param name="filePath"></param>
    public static void Init1(LangCodeConverter1 converter, string filePath)
    {
        // Only the first call that creates the detector takes effect; once it exists, a different
        // converter or path passed later is ignored.
        EnsureDetector1(converter, filePath);
    }

    /// <summary>
    /// Init
    /// </summary>
    /// <param name="converter">選択された言語</param>
    /// <param name="filePath"></param>
    public static void Init2(LangCodeConverter2 converter, string filePath)
    {
        EnsureDetector2(converter, filePath);
    }

    /// <summary>
    /// Init
    /// </summary>
    /// <param name="converter">選択された言語</param>
    /// <param name="filePath"></param>
    public static void Init3(LangCodeConverter3 converter, string filePath)
    {
        EnsureDetector3(converter, filePath);
    }

    /// <summary>
    /// 言語解析 
    /// </summary>
    /// <param name="rawText"></param>
    /// <returns></returns>
    public static string GetLang1(string rawText)
    {
        EnsureDetector1();
        // Blank text, a null from GetLang, or a missing detector all give "jpn".
        return _detector1?.GetLang(rawText) ?? DefaultIso6393Code;
    }

    /// <summary>
    /// 言語解析
    /// </summary>
    /// <param name="rawText"></param>
    /// <returns></returns>
    public static string GetCode1(string rawText)
    {
        EnsureDetector1();
        // A blank rawText becomes "jpn" here, so GetCode never receives blank input in this
        // method.
        var langCode = _detector1?.GetLang(rawText) ?? DefaultIso6393Code;
        // The fallback runs only when the detector could not be created; it builds a temporary
        // converter so the Japanese flag is still returned.
        return _detector1?.GetCode(langCode) ?? new LangCodeConverter1().Convert(DefaultIso6393Code);
    }

    /// <summary>
    /// 言語解析
    /// </summary>
    /// <param name="rawText"></param>
    /// <returns></returns>
    public static string GetCode2(string rawText)
    {
        // アラビア文字列を含む場合は強制的にアラビア語とする。
        if (ContainsArabicText(rawText))
        {
            // Returned without detection, so it is produced even if the detector failed to load;
            // _map2 has no "arabic" entry.
            return "arabic";
        }
        EnsureDetector2();
        var langCode = _detector2?.GetLang(rawText) ?? DefaultIso6393Code;
        // As in GetCode1, the fallback here gives "japanese" when no detector exists.
        return _detector2?.GetCode(langCode) ?? new LangCodeConverter2().Convert(DefaultIso6393Code);
    }

    /// <summary>
    /// アラビア文字列判定
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    private static bool ContainsArabicText(string? text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            // The ranges cover the Arabic, Arabic Supplement and Arabic Extended-A blocks plus
            // Presentation Forms A and B. One matching character is enough, so "hello مرحبا"
            // returns true.
            return text.Any(character =>
                (character >= '\u0600' && character <= '\u06FF') ||
                (character >= '\u0750' && character <= '\u077F') ||
                (character >= '\u08A0' && character <= '\u08FF') ||
                (character >= '\uFB50' && character <= '\uFDFF') ||
                (character >= '\uFE70' && character <= '\uFEFF'));
        }
        return false;
    }

    /// <summary>
    /// 言語解析
    /// </summary>
    /// <param name="rawText"></param>
    /// <returns></returns>
    public static string GetCode3(string rawText)
    {
        EnsureDetector3();
        var langCode = _detector3?.GetLang(rawText) ?? DefaultIso6393Code;
        // Gives the heading for the detected language, or the Japanese heading when there is no
        // detector.
        return _detector3?.GetCode(langCode) ?? new LangCodeConverter3().Convert(DefaultIso6393Code);
    }

    /// <summary>
    /// CreateDetector
    /// </summary>
    /// <param name="converter"></param>
    /// <param name="filePath"></param>
    private static void EnsureDetector1(
        LangCodeConverter1? converter = null,
        string? filePath = null)
    {
        // The lambda defers construction until EnsureDetector holds the lock and has confirmed the
        // field is still null; a null converter becomes a fresh default one.
        EnsureDetector(
            ref _detector1,
            () => new DetectorNTC1(converter ?? new LangCodeConverter1()),
            filePath);
    }

    /// <summary>
    /// CreateDetector
    /// </summary>
    /// <param name="converter"></param>
    /// <param name="filePath"></param>
    private static void EnsureDetector2(
        LangCodeConverter2? converter = null,
        string? filePath = null)
    {
        EnsureDetector(
            ref _detector2,
            () => new DetectorNTC2(converter ?? new LangCodeConverter2()),
            filePath);
    }

    /// <summary>
    /// CreateDetector
    /// </summary>
    /// <param name="converter"></param>
    /// <param name="filePath"></param>
    private static void EnsureDetector3(
        LangCodeConverter3? converter = null,
        string? filePath = null)
    {
        EnsureDetector(
            ref _detector3,
            () => new DetectorNTC3(converter ?? new LangCodeConverter3()),
            filePath);
    }

    /// <summary>
    /// Detector
    /// </summary>
    /// <param name="detector"></param>
    /// <param name="detectorFactory"></param>
    /// <param name="filePath"></param>
    private static void EnsureDetector(
        ref LangDetectorNTC? detector,
        Func<LangDetectorNTC> detectorFactory,
        string? filePath)
    {
        // The unlocked check skips the lock once the detector exists. The second check inside the
        // lock stops two threads that both passed the first check from loading twice.
        if (detector is not null)
        {
            return;
        }

        lock (_initLock)
        {
            if (detector is not null)
            {
                return;
            }

            try
            {
                // The field is assigned only after Init succeeds. A failed load leaves it null, so
                // the next call tries again and logs again.
                var createdDetector = detectorFactory();
                createdDetector.Init(ResolveProfilePath(filePath));
                detector = createdDetector;
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so callers get the default language instead of an
                // exception.
                ClsLog.Error(ex);
            }
        }
    }

    /// <summary>
    /// DetectorPath
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    private static string ResolveProfilePath(string? filePath)
    {
        // A blank filePath falls back to AppConfig.Core14Path.
        var configuredPath = string.IsNullOrWhiteSpace(filePath) ? AppConfig.Core14Path : filePath;
        // A rooted path that exists is used as is. Otherwise the path is tried as given and then
        // under the application base directory, so "Profiles/x.xml" resolves to
        // BaseDirectory/Profiles/x.xml when only that file exists. If neither exists, the
        // unchanged path is returned and the load inside Init fails.
        if (Path.IsPathRooted(configuredPath) && File.Exists(configuredPath))
        {
            return configuredPath;
        }

        var baseDirectoryPath = Path.Combine(System.AppContext.BaseDirectory, configuredPath);
        return new[] { configuredPath, baseDirectoryPath }.FirstOrDefault(File.Exists) ?? configuredPath;
    }
}
