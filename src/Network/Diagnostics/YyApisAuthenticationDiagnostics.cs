/*
 * Turns gRPC call metadata, exceptions and server codes into short log strings about an
 * authentication attempt. Each method reduces its input to names, flags, lengths or codes and
 * never includes credential values.
 */
using System;
using System.Linq;
using Grpc.Core;
using System.Net.Http;
using System.Net.Sockets;

namespace ZalreLia.Network.Diagnostics;

internal static class YyApisAuthenticationDiagnostics
{
    public static string Endpoint(string address)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out var uri) ? $"{uri.Scheme}://{uri.Host}:{uri.Port}" : "invalid";
    }

    public static string MetadataSummary(Metadata metadata)
    {
        // Only the first text authorization entry is read. For "Bearer abc123" the credential
        // length is 13 − 7 = 6, and non-Bearer values report 0.
        var authorization = metadata.FirstOrDefault(x => x.Key == "authorization" && !x.IsBinary)?.Value;
        var bearer = authorization?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true;
        return $"headerNames=[{string.Join(",", metadata.Select(x => x.Key).OrderBy(x => x))}] " +
            $"authorizationPresent={!string.IsNullOrWhiteSpace(authorization)} scheme={(bearer ? "Bearer" : "other")} " +
            $"credentialLength={(bearer ? authorization!.Length - 7 : 0)} " +
            $"legacyApiKeyPresent={metadata.Any(x => x.Key == "yyapis-api-key")}";
    }

    public static string Failure(Exception exception)
    {
        var socketError = "none";
        // Later matches overwrite earlier ones, so the innermost SocketException in the chain
        // wins.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is SocketException socket)
            {
                socketError = $"{socket.SocketErrorCode}/{socket.ErrorCode}";
            }
        }

        var status = exception switch
        {
            RpcException rpc => rpc.StatusCode.ToString(),
            HttpRequestException http => http.StatusCode?.ToString() ?? "none",
            _ => "none"
        };

        var trailerNames = exception is RpcException trailerException
            ? string.Join(",", trailerException.Trailers.Select(x => x.Key).OrderBy(x => x))
            : "";
        return $"exceptionType={exception.GetType().Name} status={status} socketError={socketError} trailerNames=[{trailerNames}]";
    }

    /// <summary>
    /// Echoes a code only when it has 1–64 ASCII letters, digits, '-', '.' or '_'. Null gives
    /// "none", and an empty or any other value gives "omitted".
    /// </summary>
    public static string ServerCode(string? code)
    {
        return string.IsNullOrEmpty(code) || code.Length > 64 ||
            !code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            ? code is null ? "none" : "omitted"
            : code;
    }
}
