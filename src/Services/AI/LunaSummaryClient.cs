/*
 * Sends one request to an Azure OpenAI deployment through its Responses endpoint and reads the
 * answer's text, either whole or as a stream of text pieces. The key is looked up by name for each
 * request and the HttpClient is built for the endpoint. Every way the call can end becomes a
 * MiniSummaryResult, and each failure is logged with its status; only the caller's own
 * cancellation ends as Canceled, while any other cancellation is the client's timeout.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Services.AI;

internal sealed class LunaSummaryClient(
    string endpoint,
    string keyName,
    string deployment,
    Func<string, string?> getKey,
    Func<string, HttpClient> createClient)
{
    /// <summary>
    /// A longer answer body, or a longer sum of stream events, is refused unread.
    /// </summary>
    private const int MaxResponseLength = 1_000_000;
    private const int MaxOutputTokens = 4000;

    public Task<MiniSummaryResult> RequestAsync(string input, string instructions, CancellationToken token) =>
        SendAsync(input, instructions, null, token);

    /// <summary>
    /// onTextDelta gets each new piece of the answer as it arrives; the result holds the whole
    /// answer once the service reports it complete.
    /// </summary>
    public Task<MiniSummaryResult> RequestStreamingAsync(
        string input,
        string instructions,
        Func<string, Task> onTextDelta,
        CancellationToken token) =>
        SendAsync(input, instructions, onTextDelta, token);

    internal static MiniSummaryFailure FailureFor(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => MiniSummaryFailure.CredentialsRejected,
        HttpStatusCode.ProxyAuthenticationRequired => MiniSummaryFailure.ProxyAuthenticationRequired,
        HttpStatusCode.TooManyRequests => MiniSummaryFailure.RateLimited,
        _ => MiniSummaryFailure.ApiFailure,
    };

    private async Task<MiniSummaryResult> SendAsync(
        string input,
        string instructions,
        Func<string, Task>? onTextDelta,
        CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return Fail(MiniSummaryFailure.InputEmpty);
        }

        var key = getKey(keyName);
        if (key is null)
        {
            return Fail(MiniSummaryFailure.ConfigurationMissing);
        }

        int? status = null;
        try
        {
            using var client = createClient(endpoint);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.Add("api-key", key);
            request.Content = new StringContent(JsonSerializer.Serialize(new
            {
                model = deployment,
                instructions,
                input,
                max_output_tokens = MaxOutputTokens,
                stream = onTextDelta is not null,
            }), Encoding.UTF8, "application/json");
            // Headers first, so a stream can be read while it arrives.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                var failure = FailureFor(response.StatusCode);
                if (failure == MiniSummaryFailure.ProxyAuthenticationRequired)
                {
                    ChatGPTManage.ProxyAuthenticationRequiredHandler?.Invoke(endpoint);
                }
                return Fail(failure, status, retryAfter: response.Headers.RetryAfter?.Delta);
            }

            if (onTextDelta is null)
            {
                var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body))
                {
                    return Fail(MiniSummaryFailure.EmptyResponseBody, status);
                }
                if (body.Length > MaxResponseLength)
                {
                    return Fail(MiniSummaryFailure.ResponseTooLarge, status);
                }
                using var document = JsonDocument.Parse(body);
                return Read(document.RootElement, status.Value);
            }

            return await ReadStreamAsync(response, onTextDelta, status.Value, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return MiniSummaryResult.Failed(MiniSummaryFailure.Canceled);
        }
        catch (OperationCanceledException exception)
        {
            return Fail(MiniSummaryFailure.TimedOut, status, exception);
        }
        catch (HttpRequestException exception)
        {
            return Fail(MiniSummaryFailure.TransportFailure, status, exception);
        }
        catch (IOException exception)
        {
            return Fail(MiniSummaryFailure.TransportFailure, status, exception);
        }
        catch (JsonException exception)
        {
            return Fail(MiniSummaryFailure.InvalidJson, status, exception);
        }
    }

    /// <summary>
    /// Reads server-sent events: each text delta goes to onTextDelta, and the terminal event's
    /// response object is read like a whole answer. A stream that ends without one is incomplete.
    /// </summary>
    private static async Task<MiniSummaryResult> ReadStreamAsync(
        HttpResponseMessage response,
        Func<string, Task> onTextDelta,
        int status,
        CancellationToken token)
    {
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false));
        var received = 0;
        while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } line)
        {
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }
            var data = line[5..].Trim();
            received += data.Length;
            if (received > MaxResponseLength)
            {
                return Fail(MiniSummaryFailure.ResponseTooLarge, status);
            }
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            switch (Text(root, "type"))
            {
                case "response.output_text.delta" when Text(root, "delta") is { } delta:
                    await onTextDelta(delta).ConfigureAwait(false);
                    break;
                case "response.completed" or "response.incomplete" or "response.failed":
                    return root.TryGetProperty("response", out var completed)
                        ? Read(completed, status)
                        : Fail(MiniSummaryFailure.InvalidResponse, status);
                case "error":
                    return Fail(MiniSummaryFailure.ApiFailure, status);
            }
        }
        return Fail(MiniSummaryFailure.IncompleteResponse, status);
    }

    /// <summary>
    /// A complete answer has status "completed" and at least one message item whose content holds
    /// output_text parts; their texts are joined. An incomplete answer names its reason.
    /// </summary>
    private static MiniSummaryResult Read(JsonElement response, int status)
    {
        if (response.ValueKind != JsonValueKind.Object)
        {
            return Fail(MiniSummaryFailure.InvalidResponse, status);
        }
        var responseStatus = Text(response, "status");
        if (responseStatus is null)
        {
            return Fail(MiniSummaryFailure.MissingStatus, status);
        }
        if (responseStatus == "incomplete")
        {
            var reason = response.TryGetProperty("incomplete_details", out var details) ? Text(details, "reason") : null;
            return Fail(reason switch
            {
                "max_output_tokens" => MiniSummaryFailure.OutputTokenLimit,
                "content_filter" => MiniSummaryFailure.ContentFiltered,
                _ => MiniSummaryFailure.IncompleteResponse,
            }, status, responseStatus: responseStatus);
        }
        if (responseStatus != "completed")
        {
            return Fail(MiniSummaryFailure.InvalidStatus, status, responseStatus: responseStatus);
        }
        if (!response.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
        {
            return Fail(MiniSummaryFailure.MissingOutput, status, responseStatus: responseStatus);
        }
        var messages = output.EnumerateArray().Where(item => Text(item, "type") == "message").ToArray();
        if (messages.Length == 0)
        {
            return Fail(MiniSummaryFailure.MissingMessage, status, responseStatus: responseStatus);
        }
        var parts = messages
            .Where(message => message.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
            .SelectMany(message => message.GetProperty("content").EnumerateArray())
            .ToArray();
        if (parts.Length == 0)
        {
            return Fail(MiniSummaryFailure.MissingContent, status, responseStatus: responseStatus);
        }
        var texts = parts.Where(part => Text(part, "type") == "output_text").ToArray();
        if (texts.Length == 0)
        {
            return Fail(MiniSummaryFailure.MissingOutputText, status, responseStatus: responseStatus);
        }
        if (texts.Any(part => Text(part, "text") is null))
        {
            return Fail(MiniSummaryFailure.MissingText, status, responseStatus: responseStatus);
        }
        var text = string.Concat(texts.Select(part => Text(part, "text")));
        if (string.IsNullOrWhiteSpace(text))
        {
            return Fail(MiniSummaryFailure.EmptyOutputText, status, responseStatus: responseStatus, textLength: text.Length);
        }
        return MiniSummaryResult.Succeeded(text.Trim());
    }

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static MiniSummaryResult Fail(
        MiniSummaryFailure failure,
        int? status = null,
        Exception? exception = null,
        string? responseStatus = null,
        int? textLength = null,
        TimeSpan? retryAfter = null)
    {
        ClsLog.SummaryError(failure, status, exception, responseStatus, textLength);
        return MiniSummaryResult.Failed(failure, retryAfter);
    }
}
