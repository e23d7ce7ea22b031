/*
 * Reads the shared desktop version policy (the minimum app version) from its JSON object in S3
 * and hands it to ApplicationAvailabilityConfiguration.ReadVersion. A download or parse failure
 * gives null, which leaves the last applied policy in force.
 */
using System.Text.Json;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;

namespace ZalreLia.Infrastructure.Storage;

internal static class DesktopVersionPolicyStore
{
    internal static ApplicationAvailabilityConfiguration Load()
    {
        try
        {
            byte[] data;
            using (var s3 = new S3Manager(AppContext.User?.Version ?? SchemaVersionEnum.Full))
            {
                data = s3.S3DownloadBytes(S3Config.DesktopVersionPolicy.BucketName, S3Config.DesktopVersionPolicy.Key);
            }
            return Read(data);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return null;
        }
    }

    /// <summary>
    /// A leading byte-order mark is skipped; a document that is not a JSON object gives null.
    /// </summary>
    internal static ApplicationAvailabilityConfiguration Read(byte[] data)
    {
        using var document = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
        return document.RootElement.ValueKind == JsonValueKind.Object
            ? ApplicationAvailabilityConfiguration.ReadVersion(document.RootElement)
            : null;
    }
}
