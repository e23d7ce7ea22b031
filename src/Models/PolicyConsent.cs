/*
 * One persisted consent record per policy type, with MarkAccepted filling every acceptance field
 * at once and Revoke clearing only the accepted flag.
 */
using System;

namespace ZalreLia.Models;

/// <summary>
/// 規約の受諾状態。<see cref="PolicyDocumentType"/> ごとに1件ずつ persist し、
/// サブスク契約の取得結果を見て「現在アプリで必要な規約」を集約する。
/// </summary>
public class PolicyConsent
{
    /// <summary>規約種類（主キー。同一種類の重複を許さないことはアプリ側で保証する）。</summary>
    public PolicyDocumentType Type { get; set; } = PolicyDocumentType.TermsPersonal;

    /// <summary>受諾済みなら true、それ以外は false として保存する。</summary>
    public bool IsAccepted { get; set; } = false;

    /// <summary>最後に受諾した規約のバージョン（例: "2.1" / "2.2"）。未受諾なら空文字。</summary>
    public string LastAcceptedVersion { get; set; } = string.Empty;

    /// <summary>最後に受諾した表示言語（UI culture、例: "ja-JP"）。</summary>
    public string LastAcceptedLocale { get; set; } = string.Empty;

    /// <summary>最後に受諾した UTC タイムスタンプ。</summary>
    public DateTimeOffset AcceptedAt { get; set; }

    /// <summary>受諾したトリガー（起動 / サブスク更新時 / bootstrap など、監査や表示の明示に利用可能）。</summary>
    public string AcceptedSource { get; set; } = string.Empty;

    /// <summary>受諾した規約文書の識別子（監査用）。</summary>
    public string DocumentIdentifier { get; set; } = string.Empty;

    /// <summary>規約のハッシュ（任意。改変検知や監査用）。</summary>
    public string? DocumentHash { get; set; }

    /// <summary>受諾時のアプリバージョン。</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>指定したバージョン / ロケールで受諾済みとして記録する。</summary>
    public void MarkAccepted(string version, string locale, string source, string documentId, string appVersion, string? hash = null)
    {
        // Every field is overwritten, so the default null hash clears any earlier one, and
        // AcceptedAt always takes the current UTC time rather than a caller value.
        IsAccepted = true;
        LastAcceptedVersion = version;
        LastAcceptedLocale = locale;
        AcceptedSource = source;
        DocumentIdentifier = documentId;
        DocumentHash = hash;
        AppVersion = appVersion;
        AcceptedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>受諾取り消し。</summary>
    public void Revoke()
    {
        // Version, locale, timestamp and source are kept after revoking; the checker still reports
        // NotAccepted because it tests IsAccepted before the version.
        IsAccepted = false;
    }
}
