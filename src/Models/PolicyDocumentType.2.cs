/*
 * Names the three policy documents a user can open: personal terms, corporate terms and privacy
 * policy.
 */
namespace ZalreLia.Models;

/// <summary>
/// ポリシー文書の種類を表す。
/// </summary>
internal enum PolicyDocumentType
{
    TermsPersonal,
    TermsCorporate,
    PrivacyPolicy
}
