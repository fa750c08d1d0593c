/*
 * Decodes a picture file, scales it to the receipt-logo area, and flattens it onto white. It then
 * turns each pixel into a grey level with integer luminance weights and passes the grey map to
 * ReceiptLogo.FromGrey. Both entry points return either a logo or an operator-facing message,
 * never both.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pos.Core.Settings;

namespace Pos.Desktop.Printing;

/// <summary>
/// Receipt-logo conversion: a picture becomes monochrome raster bits for
/// the thermal printer, thresholded at grey 128.
/// </summary>
public static class LogoImages
{
    /// <summary>
    /// A PNG/JPG/BMP file as receipt-logo bits, or the operator-facing
    /// reason it cannot print. Files over 10 MB are refused.
    /// </summary>
    public static (ReceiptLogo? Logo, string? Error) FromFile(string path)
    {
        try
        {
            // A missing file throws from FileInfo.Length as an IOException and ends in the generic
            // read-error message.
            if (new FileInfo(path).Length > ReceiptLogo.MaxFileBytes)
                return (null, "This image is over 10 MB. Choose a smaller one.");
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad, never Default: a cached reference would hold the
            // operator's opened file locked for the whole session.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            return FromImage(image);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException
            or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or COMException)
        {
            return (null, "This file couldn't be read as a picture. Choose a PNG, JPG or BMP.");
        }
    }

    /// <summary>
    /// Bits from an already-decoded picture, scaled to fit 320 x 160 dots.
    /// </summary>
    public static (ReceiptLogo? Logo, string? Error) FromImage(BitmapSource source)
    {
        // Fit within 320 x 160 dots, enlarging a small picture at most twice.
        double scale = Math.Min(2.0,
            Math.Min((double)ReceiptLogo.MaxWidth / source.PixelWidth,
                     (double)ReceiptLogo.MaxHeight / source.PixelHeight));
        // Example: 640 x 480 scales by min(2, 0.5, 0.333) to 213 x 160, and 100 x 50 would scale
        // by 3.2 but is capped at 2, giving 200 x 100. Math.Max keeps a very thin picture at least
        // one dot wide or high.
        int width = Math.Max(1, (int)Math.Floor(source.PixelWidth * scale));
        int height = Math.Max(1, (int)Math.Floor(source.PixelHeight * scale));
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            // Painting white first makes transparent areas come out as paper brightness, not
            // black, in the grey map.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            dc.DrawImage(source, new Rect(0, 0, width, height));
        }
        var bitmap = new RenderTargetBitmap(
            width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var pixels = new byte[width * height * 4];
        // Stride is four bytes per pixel times the width, with no row padding.
        bitmap.CopyPixels(pixels, width * 4, 0);
        // Luminance of each BGRA pixel, drawn over white paper.
        var grey = new byte[width * height];
        for (int i = 0; i < grey.Length; i++)
        {
            int b = pixels[i * 4 + 0];
            int g = pixels[i * 4 + 1];
            int r = pixels[i * 4 + 2];
            // Integer weights per thousand: white gives 255, and pure red gives 255 * 299 / 1000 =
            // 76.
            grey[i] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
        }
        var logo = ReceiptLogo.FromGrey(width, height, grey, 128);
        return logo is null
            ? (null, "This picture is too light to print. Choose one with a dark logo on a light background.")
            : (logo, null);
    }
}
