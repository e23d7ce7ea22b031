/*
 * Renders a string, upper-cased and centred, onto a solid background with WPF drawing objects and
 * returns the picture as PNG-encoded bytes.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalreLia.Extensions
{
    public static class ImageEx
    {
        /// <summary>
        /// 文字列から画像ファイルを作成する
        /// </summary>
        public static byte[] ConvertTextToImage(string txt, string fontname, int fontsize, System.Windows.Media.Color bgcolor, System.Windows.Media.Color fcolor, int width, int height)
        {
            // 背景ブラシ
            SolidColorBrush backgroundBrush = new SolidColorBrush(bgcolor);
            // Freezing makes the brush unmodifiable, so WPF need not track changes to it while the
            // visual is drawn.
            backgroundBrush.Freeze();

            // 文字ブラシ
            SolidColorBrush textBrush = new SolidColorBrush(fcolor);
            textBrush.Freeze();

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                var backgroundRect = new Rect(0, 0, width, height);
                dc.DrawRectangle(backgroundBrush, null, backgroundRect);

                // テキストを作成
                var typeface = new Typeface(new FontFamily(fontname), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                // A null txt becomes an empty string, and the text is measured with the current
                // culture at pixelsPerDip 1.0.
                var formattedText = new FormattedText(
                    txt?.ToUpperInvariant() ?? string.Empty,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontsize,
                    textBrush,
                    1.0);

                // 中央に配置
                double offsetX = (width - formattedText.Width) / 2;
                // Centring example: width 200 and a text 80 wide give offsetX 60. Text wider than
                // the image gives a negative offset and is cut off equally on both sides; height
                // works the same way.
                double offsetY = (height - formattedText.Height) / 2;

                dc.DrawText(formattedText, new Point(offsetX, offsetY));
            }

            // BitmapSource に変換
            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                width, height,
                96, 96,
                PixelFormats.Pbgra32);
            // At 96 DPI one device-independent unit is one pixel, so the rendered bitmap is
            // exactly width by height pixels.
            bitmap.Render(visual);
            bitmap.Freeze();

            using (var ms = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(ms);

                return ms.ToArray();
            }
        }
    }
}
