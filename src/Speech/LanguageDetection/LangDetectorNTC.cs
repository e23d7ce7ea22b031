/*
 * Wraps an NTextCat ranked identifier that every subclass shares through one static field. Init
 * loads the model once, GetLang returns the top-ranked ISO 639-3 code, and GetCode maps that code
 * through the converter the subclass was built with.
 */
using System;
using NTextCat;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Speech.LanguageDetection;

public abstract class LangDetectorNTC : ILangDetector
{
    private static RankedLanguageIdentifier identifier;
    protected readonly LangCodeConverter _converter;

    protected LangDetectorNTC(LangCodeConverter converter)
    {
        _converter = converter;
    }

    // 初始化（加载模型）
    public void Init(string filePath)
    {
        // The identifier is static, so the first successful Init wins for all subclasses, and
        // later calls with another path are ignored.
        if (identifier is not null) return;
        RankedLanguageIdentifierFactory _factory = new RankedLanguageIdentifierFactory();
        identifier = _factory.Load(filePath);
    }

    public string GetLang(string rawText)
    {
        // Returns null before Init or on blank text; callers in LangDetection replace null with
        // their default code.
        if (identifier is null || string.IsNullOrWhiteSpace(rawText)) return null;

        var results = identifier.Identify(rawText);
        var top = System.Linq.Enumerable.FirstOrDefault(results);

        return top.Item1?.Iso639_3; // eng, jpn, zho, ...
    }

    // 获取语言代码
    public string GetCode(string rawLangResult)
    {
        if (string.IsNullOrWhiteSpace(rawLangResult)) return null;

        // 调用转换接口
        return _converter.Convert(rawLangResult);
    }
}
