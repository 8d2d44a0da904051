// Stand-in for the maker's Maps.Common.Utils library: units of length for the scale bar, TIFF resolution tags.
using System;
using BitMiracle.LibTiff.Classic;

namespace Maps.Common.Utils;

/// <summary>Readable units for lengths given in metres.</summary>
public static class UnitsOfLength
{
    private static readonly (double Factor, string Unit)[] Units = [(1, "m"), (1e3, "mm"), (1e6, "µm"), (1e9, "nm")];

    /// <summary>The factor from metres to the largest unit in which the length is at least 1 (nm below that).</summary>
    public static double FactorUnitsOfLength(double lengthInMeters) => Pick(lengthInMeters).Factor;

    /// <summary>The symbol of the unit that <see cref="FactorUnitsOfLength"/> picks.</summary>
    public static string ReadableUnitsOfLength(double lengthInMeters) => Pick(lengthInMeters).Unit;

    /// <summary>
    /// The factor from metres to the largest unit in which the value is at least 0.1: a length of some hundred
    /// pixels of that size, rounded in that unit, comes to a round number of it (µm for microscope pixels).
    /// </summary>
    public static double FactorTen(double value) => Pick(value * 10).Factor;

    private static (double Factor, string Unit) Pick(double lengthInMeters)
    {
        foreach (var unit in Units)
        {
            if (lengthInMeters * unit.Factor >= 1 - 1e-9)
            {
                return unit;
            }
        }

        return Units[Units.Length - 1];
    }
}

/// <summary>Resolution tags of a TIFF, in pixels per inch.</summary>
public static class TiffResolutionExtensions
{
    /// <summary>Sets XRESOLUTION (pixels per inch).</summary>
    public static void SetHorizontalResolution(this Tiff tiff, int pixelsPerInch)
    {
        tiff.SetField(TiffTag.XRESOLUTION, (double)pixelsPerInch);
        tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
    }

    /// <summary>Sets YRESOLUTION (pixels per inch).</summary>
    public static void SetVerticalResolution(this Tiff tiff, int pixelsPerInch)
    {
        tiff.SetField(TiffTag.YRESOLUTION, (double)pixelsPerInch);
        tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
    }
}
