/*
 * Paints what lies behind a caption board: the panel colour, an image or a looping muted video in
 * the chosen layout, and the sleep clock. Apply sets everything at once and reloads media only
 * when the path or kind changed. The clock moves against burn-in: Standard shifts it by a few
 * pixels and Move sends it round the corners and edges of the board, one step per minute of
 * motion time; UpdateClock redraws it with the time now and the motion time so far (or the one
 * given, for the preview), SuspendClockMotion stops that time while the board is hidden, and
 * ReleaseMedia closes the media. The media is drawn at the board's opacity.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;

namespace ZalreLia.UI.Shared.Controls;

public sealed class BoardBackgroundView : Grid
{
    private static readonly Point[] StandardOffsets = { new(0, 0), new(12, 8), new(-12, 8), new(-12, -8), new(12, -8) };
    private static readonly (HorizontalAlignment, VerticalAlignment)[] MovePositions =
    {
        (HorizontalAlignment.Center, VerticalAlignment.Center), (HorizontalAlignment.Left, VerticalAlignment.Top),
        (HorizontalAlignment.Right, VerticalAlignment.Bottom), (HorizontalAlignment.Right, VerticalAlignment.Top),
        (HorizontalAlignment.Left, VerticalAlignment.Bottom), (HorizontalAlignment.Center, VerticalAlignment.Top),
        (HorizontalAlignment.Center, VerticalAlignment.Bottom), (HorizontalAlignment.Left, VerticalAlignment.Center),
        (HorizontalAlignment.Right, VerticalAlignment.Center),
    };

    private readonly Image image = new();
    private readonly MediaElement video = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, IsMuted = true };
    private readonly BoardClockView clock = new() { Margin = new Thickness(24), Visibility = Visibility.Collapsed };
    private readonly Stopwatch clockMotion = new();
    private BoardClockTimeFormat timeFormat;
    private BoardClockDateFormat dateFormat;
    private BoardClockProtection protection;
    private string? loadedPath;
    private BoardBackgroundKind loadedKind;

    public BoardBackgroundView()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
        video.MediaEnded += (_, _) =>
        {
            video.Position = TimeSpan.Zero;
            video.Play();
        };
        Children.Add(image);
        Children.Add(video);
        Children.Add(clock);
    }

    public static bool IsVideo(string? path) =>
        !string.IsNullOrWhiteSpace(path) &&
        Path.GetExtension(path).ToLowerInvariant() is ".mp4" or ".wmv" or ".avi" or ".mov" or ".m4v";

    /// <summary>Decodes the whole image now and freezes it, so it can be used on any thread.</summary>
    public static BitmapSource LoadImage(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    public void Apply(BoardBackgroundKind kind, string mediaPath, Brush background, double opacity, bool showClock,
        BoardMediaLayout layout, BoardClockTimeFormat timeFormat, BoardClockDateFormat dateFormat,
        BoardClockProtection protection, string fontFamily)
    {
        Background = background;
        var stretch = layout switch
        {
            BoardMediaLayout.Fit => Stretch.Uniform,
            BoardMediaLayout.Cover => Stretch.UniformToFill,
            _ => Stretch.Fill
        };
        image.Stretch = stretch;
        video.Stretch = stretch;
        image.Opacity = video.Opacity = Math.Clamp(opacity, 0, 100) / 100;
        ShowMedia(kind, mediaPath);

        this.timeFormat = timeFormat;
        this.dateFormat = dateFormat;
        this.protection = protection;
        clock.SetFontFamily(fontFamily);
        clock.SetForeground(IsDark(background) ? Brushes.White : Brushes.Black);
        if (showClock)
        {
            if (clock.Visibility != Visibility.Visible) clockMotion.Reset();
            clock.Visibility = Visibility.Visible;
            clockMotion.Start();
            UpdateClock();
        }
        else
        {
            clock.Visibility = Visibility.Collapsed;
            clockMotion.Reset();
        }
    }

    public void UpdateClock(TimeSpan? motionTime = null)
    {
        if (clock.Visibility != Visibility.Visible) return;
        clock.Update(DateTime.Now, timeFormat, dateFormat);
        long step = (long)(motionTime ?? clockMotion.Elapsed).TotalMinutes;
        var offset = protection == BoardClockProtection.Standard ? StandardOffsets[step % StandardOffsets.Length] : new Point(0, 0);
        var position = protection == BoardClockProtection.Move ? MovePositions[step % MovePositions.Length] : MovePositions[0];
        clock.HorizontalAlignment = position.Item1;
        clock.VerticalAlignment = position.Item2;
        clock.RenderTransform = new TranslateTransform(offset.X, offset.Y);
    }

    public void SuspendClockMotion() => clockMotion.Stop();

    public void ReleaseMedia()
    {
        video.Stop();
        video.Close();
        video.Source = null;
        image.Source = null;
        loadedPath = null;
    }

    private void ShowMedia(BoardBackgroundKind kind, string mediaPath)
    {
        bool wantsMedia = kind is BoardBackgroundKind.Image or BoardBackgroundKind.Video && !string.IsNullOrWhiteSpace(mediaPath);
        if (!wantsMedia)
        {
            ReleaseMedia();
            return;
        }
        if (loadedPath == mediaPath && loadedKind == kind) return;

        ReleaseMedia();
        try
        {
            if (kind == BoardBackgroundKind.Video)
            {
                video.Source = new Uri(mediaPath, UriKind.Absolute);
                video.Play();
            }
            else
            {
                image.Source = LoadImage(mediaPath);
            }
            loadedPath = mediaPath;
            loadedKind = kind;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    private static bool IsDark(Brush background) =>
        background is SolidColorBrush { Color: var color } && color.A > 0 && color.R * 0.299 + color.G * 0.587 + color.B * 0.114 < 128;
}
