/*
 * Draws a faint watermark image centred in the area below a control's ruler. The image is turned
 * into RGBA pixels and uploaded as a texture only when another BitmapSource is passed; each frame
 * then draws one quad that keeps the image's aspect ratio and fills at most half the width and half
 * the height of that area. A null image draws nothing.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ixtalin.Waveform.Controls;

namespace Ixtalin.Gpu.Rendering;

public sealed class GlWatermark
{
    private const float Opacity = .07f;
    private const double MaximumAreaFraction = .5;

    private readonly GlTextureVboRenderer _renderer = new();
    private BitmapSource? _uploadedImage;

    public void Draw(BitmapSource? image, double width, double height, double rulerHeight)
    {
        var areaHeight = height - rulerHeight;
        if (image is null || image.PixelWidth <= 0 || image.PixelHeight <= 0 || width < 1 || areaHeight < 1) return;
        if (!ReferenceEquals(image, _uploadedImage))
        {
            Upload(image);
            _uploadedImage = image;
        }

        // For example, a 400 x 100 image in an 800 x 228 area below a 28 px ruler scales by
        // min(400 / 400, 114 / 100) = 1 and spans pixels 200..600 by 92..192.
        var scale = Math.Min(width * MaximumAreaFraction / image.PixelWidth, areaHeight * MaximumAreaFraction / image.PixelHeight);
        var imageWidth = image.PixelWidth * scale;
        var imageHeight = image.PixelHeight * scale;
        var left = (width - imageWidth) / 2;
        var top = rulerHeight + (areaHeight - imageHeight) / 2;
        _renderer.DrawQuad(
            PixelXToNdc(left, width), PixelYToNdc(top + imageHeight, height),
            PixelXToNdc(left + imageWidth, width), PixelYToNdc(top, height),
            0f, 1f, Opacity);
    }

    /// <summary>
    /// WPF rows run top to bottom and texture rows bottom to top, so rows are reversed while
    /// BGRA is reordered to RGBA.
    /// </summary>
    private void Upload(BitmapSource image)
    {
        var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        converted.FreezeIfPossible();
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var stride = width * 4;
        var bgra = new byte[stride * height];
        converted.CopyPixels(bgra, stride, 0);

        var rgba = new byte[bgra.Length];
        for (var row = 0; row < height; row++)
        {
            var source = row * stride;
            var target = (height - 1 - row) * stride;
            for (var column = 0; column < stride; column += 4)
            {
                rgba[target + column] = bgra[source + column + 2];
                rgba[target + column + 1] = bgra[source + column + 1];
                rgba[target + column + 2] = bgra[source + column];
                rgba[target + column + 3] = bgra[source + column + 3];
            }
        }

        _renderer.UploadRgba(width, height, rgba);
    }

    private static float PixelXToNdc(double x, double width) => (float)(-1 + 2 * x / width);
    private static float PixelYToNdc(double y, double height) => (float)(1 - 2 * y / height);
}
