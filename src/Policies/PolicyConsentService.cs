/*
 * Decides whether a policy document must be shown again and records acceptance in the settings
 * object in memory. NeedsConsent compares the stored accepted version with the registry's current
 * version once the document's show-after date has arrived. Accept writes the registry's current
 * version and document id into the matching consent record. Because PolicyRegistry holds every
 * date, version and id, changing a version constant makes earlier acceptances stale.
 */
using System;
using System.Linq;
using ZalreLia.Models;

namespace ZalreLia.Policies;

/// <summary>
/// 判断当前文档是否需要重新弹出，以及接受后写回配置的纯内存操作。
/// 这里只依赖已经序列化好的配置，不触碰 UI 线程对象。
/// </summary>
public static class PolicyConsentService
{
    /// <summary>
    /// The checks run in order. Before the show-after date it never prompts. After that, missing
    /// settings, consent list, current version, record, acceptance or accepted version each require
    /// consent. Otherwise it compares strings exactly, so accepted "A" against current "B" gives
    /// true.
    /// </summary>
    public static bool NeedsConsent(SettingsRoot? settings, PolicyDocumentType type)
    {
        var showAfter = PolicyRegistry.GetShowAfter(type);
        // DateTime.Today is the local date, so prompting starts on the show-after day itself.
        if (DateTime.Today < showAfter)
        {
            return false;
        }

        if (settings is null)
        {
            return true;
        }

        if (settings.PolicyConsents is null)
        {
            return true;
        }

        // An unknown document type maps to an empty version and a MinValue date, so it always
        // needs consent.
        var currentVersion = PolicyRegistry.GetCurrentVersion(type);
        if (string.IsNullOrEmpty(currentVersion))
        {
            return true;
        }

        // Only the first record of a type is read, and Accept updates that same record.
        var consent = settings.PolicyConsents.FirstOrDefault(x => x.Type == type);
        if (consent is null)
        {
            return true;
        }

        if (!consent.IsAccepted)
        {
            return true;
        }

        if (string.IsNullOrEmpty(consent.AcceptedVersion))
        {
            return true;
        }

        return consent.AcceptedVersion != currentVersion;
    }

    /// <summary>
    /// Settings are changed in place only, and null settings make this a no-op.
    /// </summary>
    public static void Accept(
        SettingsRoot? settings,
        PolicyDocumentType type,
        string? locale,
        string? source,
        string? appVersion,
        string? userCode)
    {
        if (settings is null)
        {
            return;
        }

        // Creates the list on the first acceptance.
        settings.PolicyConsents ??= [];

        var version = PolicyRegistry.GetCurrentVersion(type);
        var documentId = PolicyRegistry.GetDocumentId(type);

        var consent = settings.PolicyConsents.FirstOrDefault(x => x.Type == type);
        if (consent is null)
        {
            consent = new PolicyConsent { Type = type };
            settings.PolicyConsents.Add(consent);
        }

        // The version and document id come from the registry rather than the caller, so the record
        // holds what was current at acceptance.
        consent.MarkAccepted(version, locale, source, documentId, appVersion, userCode);
    }
}

/// <summary>
/// 每次上线新条款或隐私文档时，只需改这里的常量即可触发重新弹框。
/// </summary>
public static class PolicyRegistry
{
    public static readonly DateTime TermsPersonalShowAfter = new DateTime(2026, 2, 26);
    public static readonly DateTime TermsCorporateShowAfter = new DateTime(2026, 3, 1);
    public static readonly DateTime PrivacyPolicyShowAfter = new DateTime(2026, 2, 26);

    public const string TermsPersonalVersion = "2026-02-27";
    public const string TermsCorporateVersion = "2026-02-27";
    public const string PrivacyPolicyVersion = "2026-02-27";

    public const string TermsPersonalDocumentId = "terms_personal";
    public const string TermsCorporateDocumentId = "terms_corporate";
    public const string PrivacyPolicyDocumentId = "privacy_policy";

    /// <summary>
    /// An unknown type gives MinValue, which means no date gate.
    /// </summary>
    public static DateTime GetShowAfter(PolicyDocumentType type)
    {
        return type switch
        {
            PolicyDocumentType.TermsPersonal => TermsPersonalShowAfter,
            PolicyDocumentType.TermsCorporate => TermsCorporateShowAfter,
            PolicyDocumentType.PrivacyPolicy => PrivacyPolicyShowAfter,
            _ => DateTime.MinValue
        };
    }

    public static string GetCurrentVersion(PolicyDocumentType type)
    {
        return type switch
        {
            PolicyDocumentType.TermsPersonal => TermsPersonalVersion,
            PolicyDocumentType.TermsCorporate => TermsCorporateVersion,
            PolicyDocumentType.PrivacyPolicy => PrivacyPolicyVersion,
            _ => string.Empty
        };
    }

    public static string GetDocumentId(PolicyDocumentType type)
    {
        return type switch
        {
            PolicyDocumentType.TermsPersonal => TermsPersonalDocumentId,
            PolicyDocumentType.TermsCorporate => TermsCorporateDocumentId,
            PolicyDocumentType.PrivacyPolicy => PrivacyPolicyDocumentId,
            _ => string.Empty
        };
    }
}
