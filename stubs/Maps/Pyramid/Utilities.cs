// Stand-in for the maker's Maps.Common.Pyramid library: WPF helpers (Windows only: WPF doesn't run under Mono).
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Maps.Common.Pyramid;

/// <summary>WPF helpers.</summary>
public static class Utilities
{
    /// <summary>
    /// The bitmap as a frozen WPF BitmapSource: Gray8 from Format8bppIndexed (grey palette), Gray16 from
    /// Format16bppGrayScale, Bgra32 otherwise (Windows only: WPF doesn't run under Mono).
    /// </summary>
    public static BitmapSource GetBitmapSource(Bitmap bitmap)
    {
        var (lockFormat, format) = bitmap.PixelFormat switch
        {
            PixelFormat.Format8bppIndexed => (PixelFormat.Format8bppIndexed, PixelFormats.Gray8),
            PixelFormat.Format16bppGrayScale => (PixelFormat.Format16bppGrayScale, PixelFormats.Gray16),
            _ => (PixelFormat.Format32bppArgb, PixelFormats.Bgra32),
        };
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, lockFormat);
        try
        {
            var source = BitmapSource.Create(
                bitmap.Width, bitmap.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution, format, null, data.Scan0, data.Stride * bitmap.Height, data.Stride);
            source.Freeze();
            return source;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
