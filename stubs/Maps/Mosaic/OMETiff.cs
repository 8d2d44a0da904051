// Stand-in for the maker's Maps.Common.Mosaic.OMEMetadata library: a multi-page OME-TIFF (WPF: Windows only).
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Maps.Common.Mosaic.OMEMetadata;

/// <summary>An OME-TIFF with one page a channel and the OME-XML metadata.</summary>
public class OMETiff
{
    /// <summary>For that many channels.</summary>
    public OMETiff(int numberOfChannels) => throw new NotImplementedException();

    /// <summary>Sets the image and the colour of a channel.</summary>
    public void SetChannel(int channel, Color color, BitmapSource image) => throw new NotImplementedException();

    /// <summary>Sets the physical size of a pixel.</summary>
    public void SetPhysicalPixelSize(double width, double height, string widthUnit, string heightUnit) => throw new NotImplementedException();

    /// <summary>Writes the file.</summary>
    public void WriteToFile(string path) => throw new NotImplementedException();
}
