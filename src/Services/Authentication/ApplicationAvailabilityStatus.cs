namespace ZalreLia.Services.Authentication;

/// <summary>
/// サーバーID照合後にクライアントへ配信されるアプリ全体の取扱い状態を表す。
/// </summary>
internal enum ApplicationAvailabilityStatus
{
    /// <summary>
    /// 通常どおりログインを許可する。
    /// </summary>
    Allowed,

    /// <summary>
    /// メンテナンス中であり、ログインを禁止する。
    /// </summary>
    Maintenance,

    /// <summary>
    /// 現行版より古いためログインを禁止し、最新版への更新を求める。
    /// </summary>
    UpdateRequired
}
