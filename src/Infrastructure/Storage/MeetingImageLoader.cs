/*
 * Downloads an image remark's picture from the meeting document bucket of the user's edition and
 * decodes it into a frozen bitmap, which any thread may hand to the UI.
 */
using System.Threading;
using System.Windows.Media.Imaging;
using ZalreLia.Enumes;
using ZalreLia.Models;

namespace ZalreLia.Infrastructure.Storage;

internal sealed class MeetingImageLoader
{
    public Task<BitmapImage> LoadAsync(SchemaVersionEnum version, string key, CancellationToken cancellation)
        => Task.Run(() => Load(version, key, cancellation), cancellation);

    /// <summary>
    /// Throws OperationCanceledException when cancelled before or after the download; S3 and
    /// decoding errors reach the caller.
    /// </summary>
    public BitmapImage Load(SchemaVersionEnum version, string key, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        byte[] data;
        using (var s3 = new S3Manager(version))
        {
            data = s3.S3DownloadBytes(S3Manager.GetImageBucket(version), key);
        }
        cancellation.ThrowIfCancellationRequested();

        var bitmap = new BitmapImage();
        using var stream = new MemoryStream(data);
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
