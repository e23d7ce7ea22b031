namespace ZalreLia.Models;

/// <summary>
/// 提示する同意ドキュメントの種類。サブスク契約の内容に応じて動的に切り替える。
/// </summary>
public enum PolicyDocumentType
{
    /// <summary>一般向け（個人ユーザー向け）利用規約。</summary>
    TermsPersonal,

    /// <summary>企業向け利用規約。</summary>
    TermsCorporate,

    /// <summary>プライバシーポリシー。</summary>
    PrivacyPolicy,
}
