/*
 * Splits a model reply at the keyword marker into display prose and a trailing JSON keyword list,
 * then keeps at most three keywords that both the prose and a quoted utterance contain. Body
 * serves the streaming preview and also lets Parse check each keyword against the final prose.
 * Parse maps each keyword's utterance number to that source's Key.
 */
using System.Text.Json;
using ZalreLia.Services.Meetings;

namespace ZalreLia.Services.AI;

internal sealed record LiveSummaryKeyword(string Text, Guid SourceKey, string Quote);

internal static class LiveSummaryKeywords
{
    internal const string Marker = "<keywords>";

    /// <summary>
    /// Cuts the reply at the first full marker. Failing that, it removes a partial marker at the
    /// very end, such as "&lt;key" mid-stream, so the fragment never shows in the preview. A null
    /// reply gives an empty string.
    /// </summary>
    internal static string Body(string response)
    {
        response ??= string.Empty;
        int index = response.IndexOf(Marker, StringComparison.Ordinal);
        if (index >= 0) return response.Substring(0, index).TrimEnd();
        // Tries the longest proper prefix of the marker first and works down to one character, so
        // a reply ending in "<k" loses two characters.
        for (int length = Math.Min(Marker.Length - 1, response.Length); length > 0; length--)
        {
            if (response.EndsWith(Marker.Substring(0, length), StringComparison.Ordinal))
                return response[..^length].TrimEnd();
        }
        return response;
    }

    internal static IReadOnlyList<LiveSummaryKeyword> Parse(
        string response,
        IReadOnlyList<SubtitleEditorSource> sources)
    {
        List<LiveSummaryKeyword> result = [];
        int index = response.IndexOf(Marker, StringComparison.Ordinal);
        if (index < 0) return result;
        string raw = response[(index + Marker.Length)..].Trim();
        // Payloads over 8192 characters are dropped whole without being parsed.
        if (raw.Length > 8192) return result;
        string body = Body(response);
        try
        {
            using JsonDocument document = JsonDocument.Parse(
                raw, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Array) return result;
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                // Stops after three accepted keywords; rejected items do not count toward the
                // limit.
                if (result.Count == 3) break;
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("text", out JsonElement textElement) ||
                    textElement.ValueKind != JsonValueKind.String ||
                    !item.TryGetProperty("number", out JsonElement numberElement) ||
                    numberElement.ValueKind != JsonValueKind.Number ||
                    !numberElement.TryGetInt32(out int sourceNumber) ||
                    !item.TryGetProperty("quote", out JsonElement quoteElement) ||
                    quoteElement.ValueKind != JsonValueKind.String) continue;
                string? word = textElement.GetString();
                string? evidence = quoteElement.GetString();
                // A keyword must be 2 to 32 characters and appear verbatim in both the prose and
                // its quote. It must also neither contain nor sit inside an already accepted
                // keyword, so "会議" after "定例会議" is skipped.
                if (string.IsNullOrWhiteSpace(word) || word.Length < 2 || word.Length > 32 ||
                    string.IsNullOrWhiteSpace(evidence) || evidence.Length > 300 ||
                    !body.Contains(word, StringComparison.Ordinal) ||
                    !evidence.Contains(word, StringComparison.Ordinal) ||
                    result.Any(previous =>
                        previous.Text.Contains(word, StringComparison.Ordinal) ||
                        word.Contains(previous.Text, StringComparison.Ordinal))) continue;
                // The number alone is not enough: the utterance must also contain the quote
                // verbatim, or the keyword is dropped. The first matching source wins.
                SubtitleEditorSource? source = sources.FirstOrDefault(candidate =>
                    candidate.Number == sourceNumber &&
                    candidate.Text.Contains(evidence, StringComparison.Ordinal));
                if (source is not null) result.Add(new LiveSummaryKeyword(word, source.Key, evidence));
            }
        }
        catch (JsonException)
        {
            // A rejected model payload leaves the already verified prose untouched.
        }
        return result;
    }
}
