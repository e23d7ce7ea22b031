/*
 * Supplies what the app shows when an update is required: a start-info object that opens the
 * distribution page through the shell, and a multi-line message that lists the current and
 * required versions.
 */
using System;
using System.Diagnostics;

namespace ZalreLia.Services.Authentication;

internal static class RequiredApplicationUpdate
{
    internal const string DownloadPage = "https://fenverix.obnoza.com/index.html";

    /// <summary>
    /// UseShellExecute lets the system's default handler open the web address instead of trying to
    /// start it as an executable.
    /// </summary>
    internal static ProcessStartInfo CreateDownloadPageStartInfo() => new(DownloadPage)
    {
        UseShellExecute = true
    };

    internal static string Message(string currentVersion, string minimumVersion) =>
        "このバージョンのYYデスクトップ字幕はご利用いただけません。更新が必要です。" +
        Environment.NewLine + "現在のバージョン: " + currentVersion +
        Environment.NewLine + "必要なバージョン: " + minimumVersion + " 以降" +
        Environment.NewLine + "公式配布ページから更新し、アプリを起動し直してください。";
}
