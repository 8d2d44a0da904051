// Stand-in for the maker's Maps.Common.Various library: channel parameters and the multi-channel flattener.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Imaging;

namespace Maps.Common.Various;

/// <summary>A channel.</summary>
public class Channel
{
    /// <summary>Id.</summary>
    public Guid Guid { get; set; }

    /// <summary>Name.</summary>
    public string Name { get; set; }
}

/// <summary>Display parameters of a channel.</summary>
public class ChannelParameters : Channel
{
    /// <summary>Place among the channels.</summary>
    public int DisplayOrder { get; set; }

    /// <summary>Shown.</summary>
    public bool IsVisible { get; set; }

    /// <summary>Added to the channels below.</summary>
    public bool IsAdditive { get; set; }

    /// <summary>Intensities inverted.</summary>
    public bool IsInverted { get; set; }

    /// <summary>Tint.</summary>
    public System.Windows.Media.Color Color { get; set; }

    /// <summary>Weight, 0..1.</summary>
    public double Opacity { get; set; }

    /// <summary>Intensity shown as full.</summary>
    public ushort PixelMax { get; set; }

    /// <summary>Intensity shown as black.</summary>
    public ushort PixelMin { get; set; }

    /// <summary>Computed black point.</summary>
    public ushort ComputedPixelMin { get; set; }

    /// <summary>Computed white point.</summary>
    public ushort ComputedPixelMax { get; set; }

    /// <summary>Largest intensity of the camera.</summary>
    public ushort CameraPixelMax { get; set; }

    /// <summary>Full scale of the camera.</summary>
    public int CameraScale { get; set; }

    /// <summary>Gamma of the display mapping.</summary>
    public double Gamma { get; set; }

    /// <summary>Zero intensity is transparent.</summary>
    public bool ZeroIsTransparent { get; set; }

    /// <summary>Colour maps.</summary>
    public List<ColorMap> ColorMaps { get; } = new List<ColorMap>();

    /// <summary>Free metadata.</summary>
    public Dictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
}

/// <summary>A colour map of a channel.</summary>
public class ColorMap
{
    /// <summary>Colour.</summary>
    public System.Windows.Media.Color Color { get; set; }

    /// <summary>Solid colour rather than a ramp.</summary>
    public bool IsSolid { get; set; }

    /// <summary>Lowest intensity mapped.</summary>
    public ushort UserMinPixelIntensity { get; set; }

    /// <summary>Highest intensity mapped.</summary>
    public ushort UserMaxPixelIntensity { get; set; }
}

/// <summary>The parameters of all channels of an image.</summary>
public class MultiChannelPreprocessParameters
{
    /// <summary>Creates parameters for that many channels.</summary>
    public MultiChannelPreprocessParameters(int numberOfChannels) => throw new NotImplementedException();

    /// <summary>One entry a channel (each a <see cref="ChannelParameters"/>).</summary>
    public List<Channel> Channels { get; } = new List<Channel>();

    /// <summary>Writes the parameters into a file in the folder.</summary>
    public void WriteToFile(string folder) => throw new NotImplementedException();
}

/// <summary>Composes channel images into one colour image.</summary>
public class MultiChannelFlattener : IDisposable
{
    /// <summary>For images of that size.</summary>
    public MultiChannelFlattener(Size imageSize) => throw new NotImplementedException();

    /// <summary>Composes the images with their parameters and writes the colour image to the file.</summary>
    public void CreateMultiChannel(IList<RawImage> images, MultiChannelPreprocessParameters parameters, string targetFilename) => throw new NotImplementedException();

    /// <inheritdoc/>
    public void Dispose()
    {
    }
}
