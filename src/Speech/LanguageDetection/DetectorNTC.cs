/*
 * Binds each detector subclass to one converter type, so DetectorNTC1, DetectorNTC2 and
 * DetectorNTC3 return flags, name keys and headings respectively. All three use the base class's
 * single static model. LangConverter creates one LangCodeConverter3 and one LangCodeConverter4 on
 * first use and serves heading lookups from either a code or a name key.
 */
using System;
using System.Text;

namespace ZalreLia.Speech.LanguageDetection;

/// <summary>
/// NTC
/// </summary>
public class DetectorNTC1 : LangDetectorNTC
{
    /// <summary>
    /// 构造
    /// </summary>
    public DetectorNTC1(LangCodeConverter1 converter) : base(converter)
    {
    }
}

public class DetectorNTC2 : LangDetectorNTC
{
    /// <summary>
    /// 构造
    /// </summary>
    public DetectorNTC2(LangCodeConverter2 converter) : base(converter)
    {
    }
}

public class DetectorNTC3 : LangDetectorNTC
{
    /// <summary>
    /// 构造
    /// </summary>
    public DetectorNTC3(LangCodeConverter3 converter) : base(converter)
    {
    }
}

/// <summary>
/// 语種変更
/// </summary>
public static class LangConverter
{
    /// <summary>
    /// LangCodeConverter3
    /// </summary>
    private static LangCodeConverter3 _langCodeConverter3;

    /// <summary>
    /// LangCodeConverter4
    /// </summary>
    private static LangCodeConverter4 _langCodeConverter4;

    /// <summary>
    /// 将识别到的语言代码转换为目标格式
    /// </summary>
    /// <returns></returns>
    public static string Convert3(string langCode)
    {
        // Created on first use and reused afterwards; the table it reads is static, so every
        // instance gives the same answers.
        if (_langCodeConverter3 == null)
        {
            _langCodeConverter3 = new LangCodeConverter3();
        }
        return _langCodeConverter3.Convert(langCode);
    }

    /// <summary>
    /// 将识别到的语言代码转换为目标格式
    /// </summary>
    /// <returns></returns>
    public static string Convert4(string langCode)
    {
        // Same first-use creation as Convert3, for lookups keyed by LangCodeConverter2's names.
        if (_langCodeConverter4 == null)
        {
            _langCodeConverter4 = new LangCodeConverter4();
        }
        return _langCodeConverter4.Convert(langCode);
    }
}
