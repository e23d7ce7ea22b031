/*
 * Sends one text to a translation web service and reads back its first usable result, and turns
 * the application's language names into the language codes the request's from and to fields carry.
 * TranslateAsync posts a JSON body with a bearer token on the caller's HttpClient, then walks the
 * JSON array it gets back.
 */
namespace ZalreLia.Services.AI;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ZalreLia.Network;

internal static class YyTranslationProtocol
{
    public const string Endpoint = "https://api-grpc.translation.example/v1/translation/translate";

    public static async Task<string> TranslateAsync(HttpClient client, string token, string text, string source, string target, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var request = new HttpRequestMessage(HttpMethod.Post, ServiceOrigin.Apply(Endpoint));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The body holds a one-element texts array, a one-element to array and a plain from
        // string; the content type is set afterwards so the header reads application/json.
        request.Content = new StringContent(JsonSerializer.Serialize(new { texts = new[] { text }, to = new[] { target }, from = source }), Encoding.UTF8);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await client.SendAsync(request, cancellation).ConfigureAwait(false);
        // A failed status throws with that status code before the response body is read.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException("VELVERO translation failed.", null, response.StatusCode);
        }
        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
        // The root must be a JSON array, since EnumerateArray throws on any other kind; items
        // without translations are skipped.
        foreach (JsonElement item in document.RootElement.EnumerateArray())
        {
            if (!item.TryGetProperty("translations", out JsonElement translations))
            {
                continue;
            }
            foreach (JsonElement translation in translations.EnumerateArray())
            {
                // Blank or whitespace translations are passed over, so a later item's text can
                // still be returned.
                if (translation.TryGetProperty("text", out JsonElement value) && !string.IsNullOrWhiteSpace(value.GetString()))
                {
                    return value.GetString()!;
                }
            }
        }
        // Reached only when no item holds a non-blank text.
        return string.Empty;
    }

    /// <summary>
    /// Names not listed pass through unchanged; "uk" gives "en" while "ukraine" gives "uk", and
    /// "taiwan" and "cantonese" both give "zh-Hant".
    /// </summary>
    public static string LanguageCode(string langString) => langString switch
    {
        "japanese" => "ja",
        "english" or "enindia" or "uk" => "en",
        "chinese" => "zh-Hans",
        "taiwan" or "cantonese" => "zh-Hant",
        "vietnam" => "vi",
        "portugal" => "pt-PT",
        "brazil" => "pt-BR",
        "spain" => "es",
        "korea" => "ko",
        "germany" => "de",
        "france" => "fr",
        "italy" => "it",
        "ukraine" => "uk",
        "malaysia" => "ms",
        "laos" => "lo",
        "toruko" => "tr",
        "philippines" => "fil",
        "nepal" => "ne",
        "indonesia" => "id",
        "tai" => "th",
        "burma" => "my",
        "uzbek" => "uz",
        "sinhala" => "si",
        "khmer" => "km",
        "finnish" => "fi",
        "czech" => "cs",
        "danish" => "da",
        "russia" => "ru",
        "arabic" => "ar",
        "swedish" => "sv",
        "polish" => "pl",
        "hindi" => "hi",
        "kannada" => "kn",
        "urdu" => "ur",
        "mongolian" => "mn-Cyrl",
        "persian" => "fa",
        _ => langString
    };
}
