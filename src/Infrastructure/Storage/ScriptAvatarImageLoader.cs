/*
 * Turns chosen image files into small PNG thumbnails identified by the SHA-256 hex of their PNG
 * bytes. It also decodes stored PNG data back into frozen bitmaps, kept in a process-wide cache
 * under the same kind of key. Both paths use ReadThumbnail, which reads the first frame's size and
 * then decodes with the longer side capped at 256 pixels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;
using ZalreLia.Speech.AlternativeText;

namespace ZalreLia.Infrastructure.Storage
{
    /// <summary>
    /// 画像ファイルを小さなPNGサムネイルとして読み込み、メモリにキャッシュする。
    /// </summary>
    internal static class ScriptAvatarImageLoader
    {
        internal const string Filter = "画像ファイル (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff";

        /// <summary>
        /// Accepts files from 1 byte to 20 MB and rejects a re-encoded PNG over 1 MB. The file name
        /// without its extension becomes Name.
        /// </summary>
        internal static ScriptAvatarAsset LoadFile(string path)
        {
            using FileStream source = File.OpenRead(path);
            if (source.Length == 0 || source.Length > 20L * 1024 * 1024)
                throw new InvalidDataException("20MB以下の画像を選択してください。");
            BitmapSource original = ReadThumbnail(source);
            using MemoryStream output = new();
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(original));
            encoder.Save(output);
            byte[] bytes = output.ToArray();
            if (bytes.Length > 1024 * 1024)
                throw new InvalidDataException("画像データが大きすぎます。");
            return new ScriptAvatarAsset
            {
                Id = Convert.ToHexString(SHA256.HashData(bytes)),
                Name = Path.GetFileNameWithoutExtension(path),
                PngData = bytes
            };
        }

        internal static BitmapSource? GetImage(byte[]? bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            if (bytes.Length > 1024 * 1024)
                throw new InvalidDataException("画像データが大きすぎます。");
            string key = Convert.ToHexString(SHA256.HashData(bytes));
            if (cache.TryGetValue(key, out BitmapSource? cached)) return cached;
            using MemoryStream input = new(bytes, writable: false);
            BitmapSource image = ReadThumbnail(input);
            // The cache is emptied, not trimmed, once it holds 256 entries. GetOrAdd returns the
            // existing image if another thread added the same key first.
            if (cache.Count >= 256) cache.Clear();
            return cache.GetOrAdd(key, image);
        }

        private static BitmapSource ReadThumbnail(Stream input)
        {
            BitmapDecoder metadata = BitmapDecoder.Create(
                input, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            if (metadata.Frames.Count == 0) throw new InvalidDataException("画像を読み込めません。");
            int width = metadata.Frames[0].PixelWidth;
            int height = metadata.Frames[0].PixelHeight;
            // The size probe has read from the stream, so it is rewound first. OnLoad and Freeze
            // let the image outlive the stream and be used from other threads.
            input.Position = 0;
            BitmapImage image = new();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = input;
            // Only the longer side is limited, so the aspect ratio is kept: 1000x500 decodes at
            // 256x128, while 100x80 stays 100x80.
            if (width >= height) image.DecodePixelWidth = Math.Min(width, 256);
            else image.DecodePixelHeight = Math.Min(height, 256);
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Decoding every asset makes an oversized or unreadable image throw here. Null or empty
        /// PngData is skipped.
        /// </summary>
        internal static void ValidateCatalog(IEnumerable<ScriptAvatarAsset>? assets)
        {
            if (assets == null) return;
            foreach (ScriptAvatarAsset asset in assets) GetImage(asset.PngData);
        }

        private static readonly ConcurrentDictionary<string, BitmapSource> cache
            = new(StringComparer.Ordinal);
    }
}
