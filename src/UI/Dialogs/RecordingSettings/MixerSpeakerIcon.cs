/*
 * Speaker icons of mixer inputs travel as Base64 PNG text (MixerInput.SpeakerIconPngBase64, at
 * most 100000 characters). Decode gives a frozen image or null for empty or unreadable data;
 * Encode turns a picture into a 96 x 96 PNG cut from its centre square.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalreLia.UI.Shared;

internal static class MixerSpeakerIcon
{
    internal const int Size = 96;

    internal static ImageSource? Decode(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(base64));
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    internal static string Encode(BitmapSource source)
    {
        int side = Math.Min(source.PixelWidth, source.PixelHeight);
        var square = new CroppedBitmap(source, new Int32Rect((source.PixelWidth - side) / 2, (source.PixelHeight - side) / 2, side, side));
        return Encode((Visual)new System.Windows.Controls.Image { Source = square, Width = Size, Height = Size, Stretch = Stretch.UniformToFill });
    }

    /// <summary>Renders a visual at the icon size and returns it as Base64 PNG.</summary>
    internal static string Encode(Visual visual)
    {
        if (visual is UIElement element)
        {
            element.Measure(new Size(Size, Size));
            element.Arrange(new Rect(0, 0, Size, Size));
            element.UpdateLayout();
        }
        var bitmap = new RenderTargetBitmap(Size, Size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return Convert.ToBase64String(stream.ToArray());
    }
}
