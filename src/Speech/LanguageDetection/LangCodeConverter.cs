/*
 * Converts ISO 639-3 codes into display values through fixed, case-insensitive tables.
 * LangCodeConverter1 yields flag emoji, LangCodeConverter2 yields lowercase name keys, and
 * LangCodeConverter3 yields a localized "AI Summary Result" heading. LangCodeConverter4 takes
 * LangCodeConverter2's names and yields the same headings. Every Convert returns its input
 * unchanged when the key is missing, so "xyz" comes back as "xyz".
 */
using System;
using System.Collections.Generic;

namespace ZalreLia.Speech.LanguageDetection;

/// <summary>
/// 语言代码转换器
/// </summary>
public abstract class LangCodeConverter
{
    /// <summary>
    /// 映射
    /// </summary>
    public readonly Dictionary<string, string> _map;

    /// <summary>
    /// 将识别到的语言代码转换为目标格式
    /// </summary>
    /// <param name="langCode">识别到的语言代码</param>
    /// <returns>转换后的语言代码</returns>
    public abstract string Convert(string langCode);
}

/// <summary>
/// Produces the flag shown for a detected language.
/// </summary>
public class LangCodeConverter1 : LangCodeConverter
{
    /// <summary>
    /// This table is per instance, while _map2 to _map4 are static, so each new LangCodeConverter1
    /// builds its own copy.
    /// </summary>
    private readonly Dictionary<string, string> _map1 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        {"jpn","🇯🇵"},
        {"eng","🇺🇸"},
        {"zho","🇨🇳"},
        {"vie","🇻🇳"},
        {"por","🇵🇹"},
        {"spa","🇪🇸"},
        {"kor","🇰🇷"},
        {"deu","🇩🇪"},
        {"fra","🇫🇷"},
        {"ita","🇮🇹"},
        {"ukr","🇺🇦"},
        {"msa","🇲🇾"},
        {"lao","🇱🇦"},
        {"tur","🇹🇷"},
        {"fil","🇵🇭"},
        {"nep","🇳🇵"},
        {"ind","🇮🇩"},
        {"tha","🇹🇭"},
        {"mya","🇲🇲"},
        {"hin","🇮🇳"},
        {"uzb","🇺🇿"},
        {"sin","🇱🇰"},
        {"khm","🇰🇭"},
        {"yue","🇭🇰"},
        {"fin","🇫🇮"},
        {"ces","🇨🇿"},
        {"dan","🇩🇰"},
        {"rus","🇷🇺"},
    };

    public override string Convert(string langCode)
    {
        // OrdinalIgnoreCase lets "JPN" match "jpn" and return the Japanese flag; an unmapped code
        // is returned as the raw code rather than a flag.
        return _map1.TryGetValue(langCode, out var value) ? value : langCode;
    }
}

/// <summary>
/// Its values are exactly the keys of LangCodeConverter4, so a name from here can be passed on to
/// get a heading: "tha" gives "tai", which gives the Thai heading.
/// </summary>
public class LangCodeConverter2 : LangCodeConverter
{
    private static readonly Dictionary<string, string> _map2 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        {"jpn","japanese"},
        {"eng","english"},
        {"zho","chinese"},
        {"vie","vietnam"},
        {"por","portugal"},
        {"spa","spain"},
        {"kor","korea"},
        {"deu","germany"},
        {"fra","france"},
        {"ita","italy"},
        {"ukr","ukraine"},
        {"msa","malaysia"},
        {"lao","laos"},
        {"tur","toruko"},
        {"fil","philippines"},
        {"nep","nepal"},
        {"ind","indonesia"},
        {"tha","tai"},
        {"mya","burma"},
        {"hin","enindia"},
        {"uzb","uzbek"},
        {"sin","sinhala"},
        {"khm","khmer"},
        {"yue","cantonese"},
        {"fin","finnish"},
        {"ces","czech"},
        {"dan","danish"},
        {"rus","russia"},
    };

    public override string Convert(string langCode)
    {
        // Unmapped codes pass through, so a caller may receive either a name key or a raw ISO
        // code.
        return _map2.TryGetValue(langCode, out var value) ? value : langCode;
    }
}

/// <summary>
/// Maps codes straight to the heading. "eng" and "hin" share the English text, and "yue" uses
/// traditional characters where "zho" uses simplified ones.
/// </summary>
public class LangCodeConverter3 : LangCodeConverter
{
    private static readonly Dictionary<string, string> _map3 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        {"jpn","AI要約結果"},
        {"eng","AI Summary Result"},
        {"zho","AI摘要结果"},
        {"vie","Kết quả tóm tắt AI"},
        {"por","Resultado do resumo de IA"},
        {"spa","Resultado del resumen de IA"},
        {"kor","AI 요약 결과"},
        {"deu","KI-Zusammenfassungs-Ergebnis"},
        {"fra","Résultat du résumé IA"},
        {"ita","Risultato del riepilogo AI"},
        {"ukr","Результат підсумку ШІ"},
        {"msa","Keputusan Ringkasan AI"},
        {"lao","ຜົນສະຫຼຸບຂອງ AI"},
        {"tur","Yapay Zeka Özet Sonucu"},
        {"fil","AI Buod na Resulta"},
        {"nep","AI संक्षेप परिणाम"},
        {"ind","Hasil Ringkasan AI"},
        {"tha","ผลสรุปของ AI"},
        {"mya","AI အနှစ်ချုပ်ရလဒ်"},
        {"hin","AI Summary Result"},
        {"uzb","AI xulosasi natijasi"},
        {"sin","AI සාරාංශය ප්\u200Dරතිඵලය"},
        {"khm","លទ្ធផលសង្ខេប AI"},
        {"yue","AI摘要結果"},
        {"fin","AI-yhteenvedon tulos"},
        {"ces","Výsledek shrnutí AI"},
        {"dan","AI-resuméresultat"},
        {"rus","Результат сводки ИИ"},
    };

    public override string Convert(string langCode)
    {
        // An unknown code such as "ara" is returned as "ara", not as a heading.
        return _map3.TryGetValue(langCode, out var value) ? value : langCode;
    }
}

/// <summary>
/// Keyed by LangCodeConverter2's names rather than codes, so output from GetCode2 can become a
/// heading. "arabic", which GetCode2 returns for Arabic script, has no entry and is returned
/// unchanged.
/// </summary>
public class LangCodeConverter4 : LangCodeConverter
{
    private static readonly Dictionary<string, string> _map4 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        {"japanese","AI要約結果"},
       {"english","AI Summary Result"},
        {"chinese","AI摘要结果"},
        {"vietnam","Kết quả tóm tắt AI"},
        {"portugal","Resultado do resumo de IA"},
        {"spain","Resultado del resumen de IA"},
        {"korea","AI 요약 결과"},
        {"germany","KI-Zusammenfassungs-Ergebnis"},
        {"france","Résultat du résumé IA"},
        {"italy","Risultato del riepilogo AI"},
        {"ukraine","Результат підсумку ШІ"},
        {"malaysia","Keputusan Ringkasan AI"},
        {"laos","ຜົນສະຫຼຸບຂອງ AI"},
        {"toruko","Yapay Zeka Özet Sonucu"},
        {"philippines","AI Buod na Resulta"},
        {"nepal","AI संक्षेप परिणाम"},
        {"indonesia","Hasil Ringkasan AI"},
        {"tai","ผลสรุปของ AI"},
        {"burma","AI အနှစ်ချုပ်ရလဒ်"},
        {"enindia","AI Summary Result"},
        {"uzbek","AI xulosasi natijasi"},
        {"sinhala","AI සාරාංශය ප්\u200Dරතිඵලය"},
        {"khmer","លទ្ធផលសង្ខេប AI"},
        {"cantonese","AI摘要結果"},
        {"finnish","AI-yhteenvedon tulos"},
        {"czech","Výsledek shrnutí AI"},
        {"danish","AI-resuméresultat"},
        {"russia","Результат сводки ИИ"},
    };

    public override string Convert(string langCode)
    {
        // Matching ignores case, so "Japanese" and "japanese" give the same heading.
        return _map4.TryGetValue(langCode, out var value) ? value : langCode;
    }
}
