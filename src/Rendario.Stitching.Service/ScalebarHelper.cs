using System.Drawing;

namespace Rendario.Stitching.Service;

/// <summary>
/// Draws a scalebar laid out by <see cref="ScalebarCalculator"/>.
/// </summary>
public static class ScalebarHelper
{
    /// <summary>
    /// Draws the bar, its two ends and its label in white onto the bitmap, with the top left corner
    /// of the properties' background rectangle at origin.
    /// </summary>
    public static void DrawScalebar(Bitmap bitmap, ScalebarProperties properties, Point origin)
    {
        using var graphics = Graphics.FromImage(bitmap);
        using var pen = new Pen(Color.White, properties.StrokeWidth);
        // FontSize is in points, so the label's size in pixels follows the bitmap's resolution.
        using var font = new Font(SystemFonts.DefaultFont.FontFamily, properties.FontSize, GraphicsUnit.Point);
        // Every position in properties is relative to the background rectangle, so shift it so
        // that rectangle's corner lands on origin. For example, a rectangle at (10, 5) and an
        // origin of (100, 200) give an offset of (90, 195).
        var offset = new Point(origin.X - properties.BackgroundRect.X, origin.Y - properties.BackgroundRect.Y);
        foreach (var line in new[] { properties.BarLine, properties.LeftBarEnd, properties.RightBarEnd })
        {
            graphics.DrawLine(pen, line[0].X + offset.X, line[0].Y + offset.Y, line[1].X + offset.X, line[1].Y + offset.Y);
        }

        var labelPosition = new PointF(properties.LabelPosition.X + offset.X, properties.LabelPosition.Y + offset.Y);
        graphics.DrawString(properties.Label, font, Brushes.White, labelPosition, properties.StringFormat);
    }
}
