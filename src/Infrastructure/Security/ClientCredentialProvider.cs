/*
 * Looks up a credential by logical name. Three known names resolve to values defined in this class
 * and ignore the legacy argument. Any other name falls back to the caller-supplied legacy value.
 * Null, empty or whitespace-only results become null.
 */
namespace ZalreLia.Infrastructure.Security;

/// <summary>
/// Azure 資格情報を、ローカル定義値を優先して解決するための解決器です。
/// 記録可: Azure 資格情報の優先順位。記録禁止: 平文キー値、テレメトリ用の秘匿値。
/// </summary>
internal static class ClientCredentialProvider
{
    private const string JapanEastTextKey = "AZURE_OPENAI_JAPANEAST_TEXT_KEY_PLACEHOLDER";
    private const string JapanEastSummaryKey = "AZURE_OPENAI_GRAPHREC_SUMMARY_KEY_PLACEHOLDER";
    private const string EastUs2ImageKey = "AZURE_OPENAI_GRAPHREC_IMAGE_KEY_PLACEHOLDER";

    /// <summary>
    /// 対象の資格情報を返します。既知の論理名にはローカル定義値を使い、それ以外は legacy 値を使います。
    /// 空白のみの場合は null を返します。
    /// </summary>
    /// <param name="name">要求された資格情報の論理名。</param>
    /// <param name="legacyFallback">Azure 設定ファイル由来の後方互換候補。</param>
    public static string? Get(string name, string? legacyFallback)
    {
        string? encryptedLocalOverride = name switch
        {
            "AZURE_OPENAI_JAPANEAST_TEXT_KEY" => JapanEastTextKey,
            "AZURE_OPENAI_GRAPHREC_SUMMARY_KEY" => JapanEastSummaryKey,
            "AZURE_OPENAI_GRAPHREC_IMAGE_KEY" => EastUs2ImageKey,
            _ => legacyFallback,
        };

        // Non-blank values are trimmed, so an unknown name with legacy value "  abc " returns
        // "abc".
        return string.IsNullOrWhiteSpace(encryptedLocalOverride) ? null : encryptedLocalOverride.Trim();
    }
}
