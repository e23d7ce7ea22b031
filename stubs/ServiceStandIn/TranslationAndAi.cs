/*
 * Stand-in for the translation service and the Azure OpenAI deployments the program calls.
 * Translation returns each text marked with the target language code (the meeting socket translates
 * remarks by the same rule). The Responses endpoint
 * answers whole or as server-sent events, with a text built from the input in the shape its caller
 * parses: a live summary (input JSON with utterances) gets the previous summary with a line for
 * each new utterance, "\n<keywords>\n" and a keyword list quoted from the utterances; instructions
 * that ask for "▶ " lines get up to three of them from the longest input lines (or points); any
 * other request gets a "・" line for each of the ten longest. The image endpoints answer with a blank
 * white PNG of the size asked. The AI endpoints refuse a request without an api-key header.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ServiceStandIn;

internal static class TranslationAndAi
{
    private const string KeywordMarker = "\n<keywords>\n";
    /// <summary>Characters of an input line an answer line keeps.</summary>
    private const int LineLength = 40;

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/translation/translate", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var targets = body.RootElement.GetProperty("to").EnumerateArray().Select(to => to.GetString()).ToList();
            return Results.Json(body.RootElement.GetProperty("texts").EnumerateArray().Select(text => new
            {
                translations = targets.Select(to => new { text = Translate(text.GetString(), to), to }).ToList(),
            }).ToList());
        });

        app.MapPost("/openai/v1/responses", async (HttpContext context) =>
        {
            if (!context.Request.Headers.ContainsKey("api-key"))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            using var body = await JsonDocument.ParseAsync(context.Request.Body);
            var root = body.RootElement;
            var text = Answer(root.GetProperty("instructions").GetString() ?? "", root.GetProperty("input").GetString() ?? "");
            var response = new
            {
                id = "resp_" + Guid.NewGuid().ToString("N"),
                @object = "response",
                status = "completed",
                model = root.TryGetProperty("model", out var model) ? model.GetString() : null,
                output = new[] { new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text } } } },
            };
            if (!root.TryGetProperty("stream", out var stream) || !stream.GetBoolean())
            {
                await context.Response.WriteAsJsonAsync(response);
                return;
            }

            context.Response.ContentType = "text/event-stream";
            foreach (var delta in Pieces(text))
            {
                await SendEvent(context.Response, "response.output_text.delta", new { type = "response.output_text.delta", delta });
            }
            await SendEvent(context.Response, "response.completed", new { type = "response.completed", response });
        });

        app.MapPost("/openai/v1/images/generations", async (HttpRequest request) =>
        {
            if (!request.Headers.ContainsKey("api-key"))
            {
                return Results.Unauthorized();
            }
            using var body = await JsonDocument.ParseAsync(request.Body);
            return Image(body.RootElement.TryGetProperty("size", out var size) ? size.GetString() : null);
        });

        app.MapPost("/openai/v1/images/edits", async (HttpRequest request) =>
        {
            if (!request.Headers.ContainsKey("api-key"))
            {
                return Results.Unauthorized();
            }
            var form = await request.ReadFormAsync();
            return Image(form["size"]);
        });
    }

    /// <summary>The translation rule: the text marked with the target language.</summary>
    internal static string Translate(string? text, string? to) => $"[{to}] {text}";

    private static string Answer(string instructions, string input)
    {
        if (LiveSummary(input) is { } live)
        {
            return live;
        }

        // A point of a summary given on one line starts a line of its own.
        var lines = input.Split('\n', '▶').Select(line => line.Trim().TrimStart('・').Trim()).Where(line => line.Length > 0);
        return instructions.Contains('▶')
            ? string.Join("\n", Longest(lines, 3).Select(line => "▶ " + Cut(line)))
            : string.Join("\n", Longest(lines, 10).Select(line => "・" + Cut(line)));
    }

    /// <summary>
    /// The previous summary with a line for each utterance it does not yet hold, then up to three
    /// keywords, newest utterance first: the longest run of letters and digits in the utterance's
    /// line, quoted with that line.
    /// </summary>
    private static string? LiveSummary(string input)
    {
        JsonNode? node;
        try
        {
            node = input.TrimStart().StartsWith('{') ? JsonNode.Parse(input) : null;
        }
        catch (JsonException)
        {
            return null;
        }
        if (node?["utterances"] is not JsonArray utterances)
        {
            return null;
        }

        var body = new StringBuilder((string?)node["previousSummary"] ?? "");
        var quotes = new List<(int Number, string Line)>();
        foreach (var utterance in utterances)
        {
            var line = Cut(((string?)utterance?["text"] ?? "").Trim(), ellipsis: false);
            if (line.Length == 0)
            {
                continue;
            }
            if (!body.ToString().Contains(line, StringComparison.Ordinal))
            {
                body.Append(body.Length == 0 ? "" : "\n").Append("・").Append(line);
            }
            quotes.Add(((int?)utterance!["number"] ?? 0, line));
        }

        var keywords = new List<(string Text, int Number, string Quote)>();
        foreach (var (number, line) in Enumerable.Reverse(quotes))
        {
            var word = Regex.Matches(line, @"[\p{L}\p{M}\p{N}]+").Select(run => run.Value).MaxBy(run => run.Length) ?? "";
            word = word[..Math.Min(word.Length, 8)];
            if (keywords.Count < 3 && word.Length >= 2 && !keywords.Any(k => k.Text.Contains(word) || word.Contains(k.Text)))
            {
                keywords.Add((word, number, line));
            }
        }
        return body + KeywordMarker + JsonSerializer.Serialize(
            keywords.Select(k => new { text = k.Text, number = k.Number, quote = k.Quote }),
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>The count longest lines, in the order they came.</summary>
    private static IEnumerable<string> Longest(IEnumerable<string> lines, int count) =>
        lines.Select((line, index) => (line, index))
            .OrderByDescending(item => item.line.Length)
            .Take(count)
            .OrderBy(item => item.index)
            .Select(item => item.line);

    private static string Cut(string line, bool ellipsis = true)
    {
        var starts = StringInfo.ParseCombiningCharacters(line);
        return starts.Length > LineLength ? line[..starts[LineLength]] + (ellipsis ? "…" : "") : line;
    }

    /// <summary>The text in pieces of a few text elements, as a stream delivers it.</summary>
    private static IEnumerable<string> Pieces(string text)
    {
        var starts = StringInfo.ParseCombiningCharacters(text);
        for (var index = 0; index < starts.Length; index += 8)
        {
            var end = index + 8 < starts.Length ? starts[index + 8] : text.Length;
            yield return text[starts[index]..end];
        }
    }

    private static async Task SendEvent(HttpResponse response, string name, object data)
    {
        await response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data)}\n\n");
        await response.Body.FlushAsync();
    }

    private static IResult Image(string? size)
    {
        var parts = (size ?? "1024x1024").Split('x');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var width) || !int.TryParse(parts[1], out var height) ||
            width is < 1 or > 4096 || height is < 1 or > 4096)
        {
            return Results.BadRequest(new { error = new { message = $"Invalid size '{size}'." } });
        }
        return Results.Json(new
        {
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            data = new[] { new { b64_json = Convert.ToBase64String(BlankPng(width, height)) } },
        });
    }

    /// <summary>An 8-bit greyscale PNG, every pixel white.</summary>
    private static byte[] BlankPng(int width, int height)
    {
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Each row: filter type 0, then one sample per pixel.
            var row = new byte[1 + width];
            Array.Fill(row, (byte)255, 1, width);
            for (var y = 0; y < height; y++)
            {
                zlib.Write(row);
            }
        }

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", pixels.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var chunk = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes(type, chunk.AsSpan(4));
        data.CopyTo(chunk, 8);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), Crc(chunk.AsSpan(4, 4 + data.Length)));
        png.Write(chunk);
    }

    /// <summary>The CRC-32 PNG chunks carry, over the chunk's type and data.</summary>
    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        }
        return ~crc;
    }
}
