/*
 * Validates media paths and turns them into small frozen thumbnail bitmaps. IsSupported gates both
 * drag-and-drop and LoadAsync. Images are decoded on a worker thread at reduced width, while a
 * video is opened in a muted MediaPlayer, moved briefly past its start, and one frame is rendered
 * into a bitmap. A one-slot semaphore lets only one video load run at a time.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalreLia.UI.Shared.Controls;

internal static class KeywordMediaLoader
{
    internal const string Filter =
        "画像・動画|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.mp4;*.wmv;*.avi;*.mov;*.m4v";
    private static readonly SemaphoreSlim VideoGate = new(1, 1);

    /// <summary>
    /// Requires a non-blank, fully qualified path that BoardBackgroundView.IsVideo accepts or that
    /// ends in a listed image extension, compared case-insensitively.
    /// </summary>
    internal static bool IsSupported(string? path)
        => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path)
            && (BoardBackgroundView.IsVideo(path) || Path.GetExtension(path).ToLowerInvariant() is
            ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".tif" or ".tiff");

    /// <summary>
    /// Succeeds only for exactly one dropped file that passes IsSupported; any exception from the
    /// data object yields false.
    /// </summary>
    internal static bool TryGetDrop(System.Windows.IDataObject data, out string path)
    {
        path = null!;
        try
        {
            if (data.GetDataPresent(System.Windows.DataFormats.FileDrop, false) &&
                data.GetData(System.Windows.DataFormats.FileDrop, false) is string[] { Length: 1 } files &&
                IsSupported(files[0]))
            {
                path = files[0];
                return true;
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    internal static async Task<BitmapSource> LoadAsync(string path, CancellationToken token)
    {
        if (!IsSupported(path))
            throw new IOException("対応する画像・動画ファイルを1つ選択してください。");
        if (!await Task.Run(() => File.Exists(path), token))
            throw new IOException("ファイルが見つかりません。");

        if (!BoardBackgroundView.IsVideo(path))
        {
            var image = await Task.Run(() =>
            {
                using var stream = File.OpenRead(path);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image before the stream is disposed, DecodePixelWidth
                // keeps memory small, and freezing lets the bitmap leave the worker thread.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 320;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }, token);
            token.ThrowIfCancellationRequested();
            return image;
        }

        // Acquired before the try, so finally releases only a slot that was actually taken,
        // including after failure or cancellation.
        await VideoGate.WaitAsync(token);
        var player = new MediaPlayer { IsMuted = true, Volume = 0 };
        try
        {
            var opened = new TaskCompletionSource<bool>();
            player.MediaOpened += delegate { opened.TrySetResult(true); };
            player.MediaFailed += delegate { opened.TrySetResult(false); };
            player.Open(new Uri(path, UriKind.Absolute));
            player.Play();
            // Fails if opening fails, takes over eight seconds, or the media has no video.
            if (!await opened.Task.WaitAsync(TimeSpan.FromSeconds(8), token) || !player.HasVideo)
                throw new IOException("動画を読み込めませんでした。");
            player.Position = TimeSpan.FromMilliseconds(100);
            await Task.Delay(200, token);
            player.Pause();
            // Fits the frame within 240 by 160 and keeps the aspect ratio: 1920×1080 gives
            // min(0.125, 0.148) = 0.125, so 240×135. Math.Max avoids dividing by zero.
            var scale = Math.Min(240d / Math.Max(1, player.NaturalVideoWidth),
                160d / Math.Max(1, player.NaturalVideoHeight));
            var width = Math.Max(1, (int)(player.NaturalVideoWidth * scale));
            var height = Math.Max(1, (int)(player.NaturalVideoHeight * scale));
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawVideo(player, new Rect(0, 0, width, height));
            }
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            player.Close();
            VideoGate.Release();
        }
    }
}
