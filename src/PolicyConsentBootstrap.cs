/*
 * Marks the app's current policy versions as accepted in the settings so consent prompts are
 * skipped: personal terms and privacy policy on every call, plus corporate terms on a fresh
 * install. Each type keeps one record, created when missing and otherwise overwritten.
 */
using ZalreLia.Contanst;
using ZalreLia.Models;
using ZalreLia.Policies;

/// <summary>
/// 初回起動 / 既存ユーザー互換でポリシー同意状態を解決する。
/// </summary>
static class PolicyConsentBootstrap
{
    /// <summary>
    /// 既存ユーザー互換: 現行版を受諾済みにする。初回同意画面をスキップするために
    /// LoadSettings 直後の早い段階で呼び出す。
    /// </summary>
    public static void ApplyDefaults(SettingsRoot settings)
    {
        if (settings == null) return;
        // A missing list is created first, since UpsertAccepted searches and appends to it.
        settings.PolicyConsents ??= new System.Collections.Generic.List<PolicyConsent>();
        UpsertAccepted(settings, PolicyDocumentType.TermsPersonal);
        UpsertAccepted(settings, PolicyDocumentType.PrivacyPolicy);
    }

    /// <summary>
    /// 初回インストール（settings.json が無い）時: 個人向け + 企業向け規約の両方を受諾済みにし、
    /// 初回インストール初期化ウィザードをスキップさせる。
    /// </summary>
    public static void ApplyFreshInstallDefaults(SettingsRoot settings)
    {
        ApplyDefaults(settings);
        UpsertAccepted(settings, PolicyDocumentType.TermsCorporate);
    }

    private static void UpsertAccepted(SettingsRoot settings, PolicyDocumentType type)
    {
        string version = PolicyRegistry.GetCurrentVersion(type);
        string docId = PolicyRegistry.GetDocumentId(type);
        PolicyConsent? existing = settings.PolicyConsents.Find(x => x.Type == type);
        if (existing == null)
        {
            existing = new PolicyConsent { Type = type };
            settings.PolicyConsents.Add(existing);
        }

        // Acceptance is rewritten on every call, replacing an older version, a revoked flag and
        // the timestamp; the user code is stored as an empty string.
        existing.MarkAccepted(version, "ja-JP", "bootstrap", docId, AppConfig.Version, "");
    }
}
