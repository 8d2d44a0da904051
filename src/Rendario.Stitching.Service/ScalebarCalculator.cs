using System;
using System.Drawing;

namespace Rendario.Stitching.Service;

/// <summary>
/// Calculates the layout of a scalebar to be drawn onto an image.
/// </summary>
public static class ScalebarCalculator
{
    /// <summary>
    /// Calculates the sizes
    /// in point units of a scalebar that should be printed at the bottom right corner of an image.
    /// </summary>
    /// <param name="imageSize">The image size in pixel.</param>
    /// <param name="pixelWidth">The pixel width, in meters.</param>
    /// <returns>The requested sizes in point units.</returns>
    public static ScalebarProperties CalculateScalebarProperties(Size imageSize, double pixelWidth)
    {
        var margin = 5;
        var barMargin = 5;
        var barHeight = 7;
        var stroke = 1;

        // The bar spans 1/8 to 1/5 of the image width. Example: width 1000 gives 125 to 200
        // pixels.
        int minBarWidth = imageSize.Width/8;
        const int largeImage = 800;
        int maxBarWidth = imageSize.Width/5;

        int barWidth = FindBetterScaleBarSize(pixelWidth, minBarWidth, maxBarWidth);

        //Descobrir o melhor tamanho de régua:
        var bestScalebarLength = barWidth * pixelWidth;

        var lengFactor = Maps.Common.Utils.UnitsOfLength.FactorUnitsOfLength(bestScalebarLength);
        var lengString = $"{Math.Round(bestScalebarLength * lengFactor)} {Maps.Common.Utils.UnitsOfLength.ReadableUnitsOfLength(bestScalebarLength)}";

        barWidth = barWidth < minBarWidth ? minBarWidth : barWidth;

        float fontSizePoints;
        // Above 800 rows, the font, bar height, margins and stroke scale by Height/800. Example:
        // height 1000 gives bar height 8 by integer division and margin 7 by ceiling of 6.25.
        if (imageSize.Height > largeImage)
        {
            fontSizePoints = (imageSize.Height * SystemFonts.DefaultFont.SizeInPoints) / largeImage;
            barHeight = barHeight * imageSize.Height / largeImage;
            margin = (int)Math.Ceiling(margin * imageSize.Height / (double)largeImage);
            barMargin = (int)Math.Ceiling(barMargin * imageSize.Height / (double)largeImage);
            stroke = (int)Math.Ceiling(stroke * imageSize.Height / (double)largeImage);
        }
        else
        {
            //Tamanho da fonte em points:
            fontSizePoints = SystemFonts.DefaultFont.SizeInPoints;
        }

        var backgroundWidth = 2 * margin + barWidth;
        backgroundWidth = backgroundWidth < minBarWidth ? minBarWidth : backgroundWidth;

        // The top-left of the area under the bar, flush with the image's bottom-right corner.
        var point = new Point(imageSize.Width - backgroundWidth, imageSize.Height - 2 * barMargin - barHeight);

        var ptReguaLeft = new Point(point.X, point.Y);
        ptReguaLeft.Offset((backgroundWidth - barWidth) / 2, barMargin + barHeight / 2);

        // Minus the stroke so the right end stays within barWidth.
        var ptReguaRight = new Point(ptReguaLeft.X + barWidth - stroke, ptReguaLeft.Y);

        var ptReguaEndLeftUp = new Point(ptReguaLeft.X, point.Y + barMargin);
        var ptReguaEndLeftDown = new Point(ptReguaLeft.X, point.Y + barMargin + barHeight - 1);

        var ptReguaEndRightUp = new Point(ptReguaRight.X, point.Y + barMargin);
        var ptReguaEndRightDown = new Point(ptReguaRight.X, point.Y + barMargin + barHeight - 1);

        var labelPosition = new PointF((ptReguaLeft.X + ptReguaRight.X)/ 2, ptReguaLeft.Y - (2 * stroke));

        var formatString = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Far
        };

        // Extends upward by the font size, read as pixels, to make room for the label above the
        // bar.
        var backgroundRect = new Rectangle(point.X, point.Y - (int)fontSizePoints, imageSize.Width - point.X,
            imageSize.Height - point.Y + (int)fontSizePoints);

        return new ScalebarProperties
        {
            BackgroundRect = backgroundRect,
            BarLine = [ptReguaLeft, ptReguaRight],
            FontSize = fontSizePoints,
            StrokeWidth = stroke,
            Label = lengString,
            LabelPosition = labelPosition,
            LeftBarEnd = [ptReguaEndLeftUp, ptReguaEndLeftDown],
            RightBarEnd = [ptReguaEndRightUp, ptReguaEndRightDown],
            StringFormat = formatString
        };
    }

    /// <summary>
    /// Searches the scale bar size with the least error relative to a standarized value.
    /// 
    /// Constraints: the value must be in a specific set: {1, multiple of 10} um.
    /// </summary>
    public static int FindBetterScaleBarSize(double pixelWidth, int minBarWidth, int maxBarWidth)
    {
        var multiplier = pixelWidth * Maps.Common.Utils.UnitsOfLength.FactorTen(pixelWidth);

        int barWidth = maxBarWidth;
        int result = maxBarWidth;

        // Starts above any rounding error, which is at most 0.5, so the first qualifying width is
        // always taken. If none qualifies, maxBarWidth is returned.
        double errorLowerPart = 10;

        for (; barWidth >= minBarWidth; barWidth--)
        {
            //Claculate length:
            double length = barWidth * multiplier;
            int roundedLength = (int)Math.Round(length);

            //test if is multiple of 10
            //test if error is the lowest so far
            double error = roundedLength > length ? (roundedLength - length) : (length - roundedLength);

            // Only lengths of exactly 1 or a multiple of 10 qualify. Because the scan runs
            // downward with a strict comparison, ties keep the wider bar.
            if ((roundedLength == 1 || roundedLength % 10 == 0))
            {
                if (error < errorLowerPart)
                {
                    errorLowerPart = error;
                    result = barWidth;
                }
            }
        }

        return result;
    }
}

/// <summary>
/// Contains a set of properties related to the printing of a scalebar.
/// </summary>
public struct ScalebarProperties
{
    /// <summary>
    /// The location of the rectangular area where the background was painted.
    /// </summary>
    public Rectangle BackgroundRect;

    /// <summary>
    /// The set of points describing the scalebar.
    ///
    /// Describes a line containing both edges of the scalebar.
    /// </summary>
    public Point[] BarLine;

    /// <summary>
    /// The locaiton of the left bar end.
    /// </summary>
    public Point[] LeftBarEnd;

    /// <summary>
    /// The location of the right bar end.
    /// </summary>
    public Point[] RightBarEnd;

    /// <summary>
    /// The width, in pixels, of the scalebar.
    /// </summary>
    public int StrokeWidth;

    /// <summary>
    /// The font size in point units.
    /// </summary>
    public float FontSize;

    /// <summary>
    /// The location where the scalebar label should be printed.
    /// </summary>
    public PointF LabelPosition;

    /// <summary>
    /// The scalebar label to be printed next to the scalebar.
    /// </summary>
    public string Label;

    /// <summary>
    /// The string format for the scalebar label.
    /// </summary>
    public StringFormat StringFormat;
}
