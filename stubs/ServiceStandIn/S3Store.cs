/*
 * Stand-in for S3 as the program's AWSSDK clients reach it with path-style addressing under the
 * ServiceOrigin setting: PUT, GET, HEAD and DELETE on /{bucket}/{key}, and ListObjectsV2 (GET
 * /{bucket}?list-type=2, by prefix, with continuation tokens) in the XML the SDK reads. Objects are
 * files in StandInState.S3Folder, one folder per bucket and one file per key (names escaped);
 * signatures are not checked. A key nobody put answers 404 NoSuchKey, as on a fresh installation.
 * The bucket segment never takes the first segment of the other parts' paths (/api, /cable, /v1,
 * /openai), and those literal routes win over these anyway.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace ServiceStandIn;

internal static class S3Store
{
    private const string Bucket = "{bucket:regex(^(?!(api|cable|v1|openai)$))}";
    private static readonly XNamespace S3 = "http://s3.amazonaws.com/doc/2006-03-01/";

    public static void Map(WebApplication app)
    {
        app.MapMethods("/" + Bucket, ["GET"], (string bucket, HttpRequest request, StandInState state) => List(state, bucket, request));
        app.MapMethods("/" + Bucket + "/{**key}", ["GET", "HEAD", "PUT", "DELETE"], HandleAsync);
    }

    private static async Task<IResult> HandleAsync(string bucket, string? key, HttpRequest request, StandInState state)
    {
        if (string.IsNullOrEmpty(key))
        {
            return request.Method == "GET" ? List(state, bucket, request) : Fault(400, "InvalidRequest", "A key is required.", "");
        }

        var path = ObjectPath(state, bucket, key);
        switch (request.Method)
        {
            case "PUT":
                var content = await ReadBodyAsync(request);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // A PUT to a bucket nobody made creates it here, where S3 answers NoSuchBucket.
                // The request's Content-Type is not kept with the object.
                await File.WriteAllBytesAsync(path, content);
                return new Headed(200, ETag(content), null, null);
            case "DELETE":
                File.Delete(path);
                return Results.StatusCode(204);
            default:
                if (!File.Exists(path))
                {
                    return request.Method == "HEAD" ? Results.StatusCode(404) : Fault(404, "NoSuchKey", "The specified key does not exist.", key);
                }

                var data = await File.ReadAllBytesAsync(path);
                // A Range header is ignored and the whole object comes back, always as
                // application/octet-stream. S3 serves the requested range and the content type
                // stored with the object.
                return new Headed(200, ETag(data), File.GetLastWriteTimeUtc(path), request.Method == "HEAD" ? null : data, data.Length);
        }
    }

    private static string ObjectPath(StandInState state, string bucket, string key) =>
        Path.Combine(state.S3Folder, Uri.EscapeDataString(bucket), Uri.EscapeDataString(key));

    private static string ETag(byte[] data) => "\"" + Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant() + "\"";

    /// <summary>
    /// The SDK may send the body aws-chunked (size;signature lines around each chunk, then
    /// trailers); those chunks are joined back into the object.
    /// </summary>
    private static async Task<byte[]> ReadBodyAsync(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        var raw = buffer.ToArray();
        var chunked = request.Headers["x-amz-content-sha256"].ToString().StartsWith("STREAMING-", StringComparison.Ordinal)
            || request.Headers.ContentEncoding.ToString().Contains("aws-chunked", StringComparison.Ordinal);
        if (!chunked)
        {
            return raw;
        }

        using var content = new MemoryStream();
        var position = 0;
        while (position < raw.Length)
        {
            var lineEnd = IndexOfCrLf(raw, position);
            var header = Encoding.ASCII.GetString(raw, position, lineEnd - position);
            var size = int.Parse(header.Split(';')[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (size == 0)
            {
                break;
            }

            content.Write(raw, lineEnd + 2, size);
            position = lineEnd + 2 + size + 2;
        }

        return content.ToArray();
    }

    private static int IndexOfCrLf(byte[] data, int from)
    {
        for (var i = from; i + 1 < data.Length; i++)
        {
            if (data[i] == '\r' && data[i + 1] == '\n')
            {
                return i;
            }
        }

        throw new InvalidDataException("An aws-chunked body ended inside a chunk header.");
    }

    /// <summary>ListObjectsV2: keys in order, after continuation-token or start-after, at most max-keys of them.</summary>
    private static IResult List(StandInState state, string bucket, HttpRequest request)
    {
        var query = request.Query;
        var prefix = query["prefix"].ToString();
        // The continuation token is just the last key of the previous page, where S3 hands out an
        // opaque token. Any delimiter in the query is ignored, so no CommonPrefixes come back as
        // they would from S3.
        var after = query.ContainsKey("continuation-token") ? query["continuation-token"].ToString() : query["start-after"].ToString();
        // A max-keys above 1000 is honoured as given, while S3 returns at most 1000 keys per page.
        var maxKeys = int.TryParse(query["max-keys"], out var requested) ? requested : 1000;
        var urlEncoded = query["encoding-type"] == "url";
        var folder = Path.Combine(state.S3Folder, Uri.EscapeDataString(bucket));
        var keys = (Directory.Exists(folder) ? Directory.GetFiles(folder) : [])
            .Select(file => (file, key: Uri.UnescapeDataString(Path.GetFileName(file))))
            .Where(entry => entry.key.StartsWith(prefix, StringComparison.Ordinal) && string.CompareOrdinal(entry.key, after) > 0)
            .OrderBy(entry => entry.key, StringComparer.Ordinal)
            .ToList();
        var page = keys.Take(maxKeys).ToList();
        var truncated = keys.Count > page.Count;

        string Encode(string text) => urlEncoded ? Uri.EscapeDataString(text) : text;
        var result = new XElement(S3 + "ListBucketResult",
            new XElement(S3 + "Name", bucket),
            new XElement(S3 + "Prefix", Encode(prefix)),
            new XElement(S3 + "KeyCount", page.Count),
            new XElement(S3 + "MaxKeys", maxKeys),
            new XElement(S3 + "IsTruncated", truncated ? "true" : "false"),
            query.ContainsKey("continuation-token") ? new XElement(S3 + "ContinuationToken", after) : null,
            truncated ? new XElement(S3 + "NextContinuationToken", page[^1].key) : null,
            urlEncoded ? new XElement(S3 + "EncodingType", "url") : null,
            page.Select(entry =>
            {
                var data = File.ReadAllBytes(entry.file);
                return new XElement(S3 + "Contents",
                    new XElement(S3 + "Key", Encode(entry.key)),
                    new XElement(S3 + "LastModified", File.GetLastWriteTimeUtc(entry.file).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)),
                    new XElement(S3 + "ETag", ETag(data)),
                    new XElement(S3 + "Size", data.Length),
                    new XElement(S3 + "StorageClass", "STANDARD"));
            }));
        return Xml(200, result);
    }

    private static IResult Fault(int status, string code, string message, string key) =>
        Xml(status, new XElement("Error",
            new XElement("Code", code),
            new XElement("Message", message),
            new XElement("Key", key),
            new XElement("RequestId", Guid.NewGuid().ToString("N"))));

    private static IResult Xml(int status, XElement root) =>
        Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + root.ToString(SaveOptions.DisableFormatting), "application/xml", Encoding.UTF8, status);

    /// <summary>An object reply with the headers the SDK reads: ETag, Last-Modified and Content-Length.</summary>
    private sealed class Headed(int status, string etag, DateTime? modified, byte[]? body, long? length = null) : IResult
    {
        public async Task ExecuteAsync(HttpContext context)
        {
            var response = context.Response;
            response.StatusCode = status;
            response.Headers.ETag = etag;
            response.Headers["x-amz-request-id"] = Guid.NewGuid().ToString("N");
            if (modified is { } time)
            {
                response.Headers.LastModified = time.ToString("R", CultureInfo.InvariantCulture);
            }

            if (length is { } size)
            {
                response.ContentType = "application/octet-stream";
                response.ContentLength = size;
            }

            if (body != null)
            {
                await response.Body.WriteAsync(body);
            }
        }
    }
}
