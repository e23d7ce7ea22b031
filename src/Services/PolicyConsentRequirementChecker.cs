/*
 * Derives a consent state for one policy type by comparing the stored record with the registry's
 * current version.
 */
using System.Collections.Generic;
using System.Linq;
using ZalreLia.Models;
using ZalreLia.Policies;

namespace ZalreLia.Services;

/// <summary>設定から見た現在の同意状態。</summary>
public enum ConsentState
{
    Accepted,
    NotAccepted,

    /// <summary>以前に受諾したが規約が更新されている（事後の確認で再確認を促す）。</summary>
    NeedsReconfirm,
}

/// <summary>
/// 規約の受諾状態を <see cref="SettingsRoot.PolicyConsents"/> から判定する。
/// 起動時（一般向け + プライバシーポリシー）と、サブスク更新完了時（契約種別に応じた規約種類）で共用する。
/// </summary>
public static class PolicyConsentRequirementChecker
{
    /// <summary>指定した規約種類について現在の状態を判定する。</summary>
    public static ConsentState GetState(IEnumerable<PolicyConsent>? posessions, PolicyDocumentType type)
    {
        PolicyConsent? record = posessions?.FirstOrDefault(p => p.Type == type);
        if (record == null || !record.IsAccepted) return ConsentState.NotAccepted;
        // Versions are compared as exact strings: stored "2.1" against current "2.2" gives
        // NeedsReconfirm, while a null list, missing record or revoked record has already returned
        // NotAccepted.
        bool requiresReAcceptance = record.AcceptedVersion != PolicyRegistry.GetCurrentVersion(type);
        return requiresReAcceptance ? ConsentState.NeedsReconfirm : ConsentState.Accepted;
    }
}
