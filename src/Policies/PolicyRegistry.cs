/*
 * Holds one fixed PolicyInfo per policy document type, built at type initialisation from version
 * and link constants, and exposes lookups by type for the consent bootstrap and checker. The
 * Version values are what stored consent records are compared against.
 */
using ZalreLia.Contanst;
using ZalreLia.Models;

namespace ZalreLia.Policies;

/// <summary>
/// <see cref="PolicyDocumentType"/> ごとに「現在のアプリで提示する規約の正規バージョン」を返す。
/// このレジストリが真理値源であり、ラベル文字列や実際に表示する PDF のバージョンとは独立して値を決めてよい。
/// 表記ゆれに依存しないよう、意味のあるキー文字列は内部定数に限定する。
/// </summary>
public static class PolicyRegistry
{
    /// <summary>
    /// A mutable struct, so each Get call hands back a copy; changing that copy does not alter the
    /// registry.
    /// </summary>
    public struct PolicyInfo
    {
        public PolicyDocumentType Type;

        /// <summary>保存・比較に使う完全バージョン（例: "2.2" / "1.0"）。</summary>
        public string Version;

        public string DocumentId;
        public string DisplayLabel;
        public string LinkUrl;
    }

    /// <summary>
    /// Labels for both terms types append the guide apply date to the version; PrivacyPolicy below
    /// uses the bare version as its label.
    /// </summary>
    private static readonly PolicyInfo TermsPersonal = new()
    {
        Type = PolicyDocumentType.TermsPersonal,
        Version = PCAppVersions.TermWindowsPersonalVersion,
        DocumentId = "YYv3-Win-Terms-Personal",
        DisplayLabel = $"{PCAppVersions.TermWindowsPersonalVersion}（対象: {PCAppVersions.TermWindowsGuideApplyDate} 以降）",
        LinkUrl = AppConfig.TermsOfServiceLink,
    };

    private static readonly PolicyInfo TermsCorporate = new()
    {
        Type = PolicyDocumentType.TermsCorporate,
        Version = PCAppVersions.TermWindowsCorporateVersion,
        DocumentId = "YYv3-Win-Terms-Corporate",
        DisplayLabel = $"{PCAppVersions.TermWindowsCorporateVersion}（対象: {PCAppVersions.TermWindowsGuideApplyDate} 以降）",
        LinkUrl = AppConfig.TermsOfServiceForCorporatePlanLink,
    };

    private static readonly PolicyInfo PrivacyPolicy = new()
    {
        Type = PolicyDocumentType.PrivacyPolicy,
        Version = AppConfig.PrivacyPolicyVersion,
        DocumentId = "YYv3-Win-Privacy",
        DisplayLabel = AppConfig.PrivacyPolicyVersion,
        LinkUrl = AppConfig.PrivacyPolicyLink,
    };

    /// <summary>
    /// Any value other than TermsCorporate or PrivacyPolicy, including an undefined enum value,
    /// resolves to TermsPersonal.
    /// </summary>
    public static PolicyInfo Get(PolicyDocumentType type) => type switch
    {
        PolicyDocumentType.TermsCorporate => TermsCorporate,
        PolicyDocumentType.PrivacyPolicy => PrivacyPolicy,
        _ => TermsPersonal,
    };

    /// <summary>
    /// Each helper goes through Get, so unknown types also receive personal-terms values.
    /// </summary>
    public static string GetCurrentVersion(PolicyDocumentType type) => Get(type).Version;
    public static string GetDocumentId(PolicyDocumentType type) => Get(type).DocumentId;
    public static string GetDisplayLabel(PolicyDocumentType type) => Get(type).DisplayLabel;
    public static string GetLinkUrl(PolicyDocumentType type) => Get(type).LinkUrl;

    /// <summary>受諾状況を集約して提示すべき（個人向け、企業向けの）規約種類のペアを返す。</summary>
    public static (PolicyDocumentType Personal, PolicyDocumentType Corporate) ForSubscriptionState(bool isCorporatePlan)
    {
        // Without a corporate plan both elements are TermsPersonal, so a caller checking the pair
        // checks personal terms twice.
        return (PolicyDocumentType.TermsPersonal,
            isCorporatePlan ? PolicyDocumentType.TermsCorporate : PolicyDocumentType.TermsPersonal);
    }
}
