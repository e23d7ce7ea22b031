/*
 * Points every server URL the program builds at one origin, for a run against the local stand-in
 * (stubs/ServiceStandIn). The origin comes from the appSettings entry ServiceOrigin of the
 * program's settings file (for example http://localhost:5080); the speech server, which speaks
 * HTTP/2 without TLS on a port of its own, takes SpeechServiceOrigin (for example
 * http://localhost:5081). Where an entry is absent or empty, URLs stay as they are.
 */
using ZalreLia.Extensions;

namespace ZalreLia.Network;

internal static class ServiceOrigin
{
    internal const string OriginKey = "ServiceOrigin";
    internal const string SpeechOriginKey = "SpeechServiceOrigin";

    private static string? origin;
    private static string? speechOrigin;
    private static bool loaded;

    /// <summary>The origin every web API, socket, S3, translation and AI URL takes, or null.</summary>
    internal static string? Origin
    {
        get { Load(); return origin; }
        set { Load(); origin = Normalize(value); }
    }

    /// <summary>The origin of the speech gRPC server, or null.</summary>
    internal static string? SpeechOrigin
    {
        get { Load(); return speechOrigin; }
        set { Load(); speechOrigin = Normalize(value); }
    }

    /// <summary>
    /// Keeps the URL's path and query and takes the origin's scheme, host and port; a ws or wss URL
    /// takes ws for an http origin and wss for an https one.
    /// </summary>
    internal static string Apply(string url) => Rebase(url, Origin);

    /// <summary>The speech server's address under SpeechServiceOrigin.</summary>
    internal static string ApplySpeech(string address) => Rebase(address, SpeechOrigin);

    private static string Rebase(string url, string? target)
    {
        var schemeEnd = string.IsNullOrEmpty(url) ? -1 : url.IndexOf("://", StringComparison.Ordinal);
        if (string.IsNullOrEmpty(target) || schemeEnd <= 0)
        {
            return url;
        }

        var to = new Uri(target);
        var socket = url.StartsWith("ws", StringComparison.OrdinalIgnoreCase) && schemeEnd <= 3;
        var scheme = socket ? (to.Scheme == Uri.UriSchemeHttps ? "wss" : "ws") : to.Scheme;
        // The text after the authority is kept as written, format slots included.
        var authorityEnd = url.IndexOf('/', schemeEnd + 3);
        var rest = authorityEnd < 0 ? string.Empty : url.Substring(authorityEnd);
        return scheme + "://" + to.Authority + rest;
    }

    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim().TrimEnd('/');

    private static void Load()
    {
        if (loaded)
        {
            return;
        }

        loaded = true;
        try
        {
            origin = Normalize(ConfigurationManagerEx.GetAppSetting(OriginKey));
            speechOrigin = Normalize(ConfigurationManagerEx.GetAppSetting(SpeechOriginKey));
        }
        catch
        {
            // An unreadable settings file leaves every URL as it is.
        }
    }
}
