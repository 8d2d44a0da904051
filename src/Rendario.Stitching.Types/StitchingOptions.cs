using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;

namespace Rendario.Stitching.Types;

/// <summary>
/// The kind of file a tile set is stitched into.
/// </summary>
public enum StitchedFileFormat
{
    /// <summary>One image in memory, saved by the target's extension.</summary>
    RawImage,

    /// <summary>A pyramid of tiles at halving resolutions.</summary>
    TiledTiff,

    /// <summary>A TIFF written into the target file as it is stitched.</summary>
    StreamedTiff
}

/// <summary>
/// Options of a stitching.
/// </summary>
[DataContract]
public class StitchingOptions
{
    /// <summary>Size of the canvas, when set.</summary>
    [DataMember]
    public Size? CustomSize { get; set; }

    /// <summary>Blend across the overlaps.</summary>
    [DataMember]
    public bool EnableBlending { get; set; }

    /// <summary>Crop the ragged border.</summary>
    [DataMember]
    public bool EnableCropping { get; set; }

    /// <summary>Bring the tiles to one mean brightness.</summary>
    [DataMember]
    public bool NormalizeBrightness { get; set; }

    /// <summary>The channels to stitch.</summary>
    [DataMember]
    public IList<StitchingChannel> Channels { get; set; } = new List<StitchingChannel>();

    /// <summary>Pixel width in metres.</summary>
    [DataMember]
    public double PixelWidth { get; set; }

    /// <summary>Pixel height in metres.</summary>
    [DataMember]
    public double PixelHeight { get; set; }

    /// <summary>Width of the whole image in metres.</summary>
    [DataMember]
    public double PhysicalWidth { get; set; }

    /// <summary>Height of the whole image in metres.</summary>
    [DataMember]
    public double PhysicalHeight { get; set; }

    /// <summary>Compose the channels into one colour image.</summary>
    [DataMember]
    public bool Flattened { get; set; }

    /// <summary>Width in pixels of the saved image; 0 for full size.</summary>
    [DataMember]
    public int ImagePixelWidth { get; set; }

    /// <summary>Draw a scale bar.</summary>
    [DataMember]
    public bool EnableScaleBar { get; set; }

    /// <summary>Write a histogram of each channel.</summary>
    [DataMember]
    public bool CalculateHistograms { get; set; }

    /// <summary>Number of channels of the acquisition.</summary>
    [DataMember]
    public int RealNumChannels { get; set; }

    /// <summary>The user moved tiles by hand: positions are recalculated.</summary>
    [DataMember]
    public bool AfterManualIntervention { get; set; }
}

/// <summary>
/// One channel to stitch.
/// </summary>
[DataContract]
public class StitchingChannel
{
    /// <summary>The file the channel is stitched into.</summary>
    [DataMember]
    public string TargetFilename { get; set; }

    /// <summary>This channel's image file for each tile; null to use the tile set's own.</summary>
    [DataMember]
    public TileSetImageCover TileSetImageCover { get; set; }

    /// <summary>How the channel is displayed.</summary>
    [DataMember]
    public ChannelParameters ChannelParameters { get; set; }
}

/// <summary>
/// Display parameters of a channel.
/// </summary>
[DataContract]
public class ChannelParameters
{
    /// <summary>Id of the channel.</summary>
    [DataMember]
    public Guid Guid { get; set; }

    /// <summary>Name of the channel.</summary>
    [DataMember]
    public string Name { get; set; }

    /// <summary>Place among the channels.</summary>
    [DataMember]
    public int DisplayOrder { get; set; }

    /// <summary>Shown.</summary>
    [DataMember]
    public bool IsVisible { get; set; }

    /// <summary>Added to the channels below.</summary>
    [DataMember]
    public bool IsAdditive { get; set; }

    /// <summary>Intensities inverted.</summary>
    [DataMember]
    public bool IsInverted { get; set; }

    /// <summary>Tint.</summary>
    [DataMember]
    public System.Windows.Media.Color Color { get; set; }

    /// <summary>Weight, 0..1.</summary>
    [DataMember]
    public double Opacity { get; set; }

    /// <summary>Intensity shown as full.</summary>
    [DataMember]
    public ushort PixelMax { get; set; }

    /// <summary>Intensity shown as black.</summary>
    [DataMember]
    public ushort PixelMin { get; set; }

    /// <summary>Computed black point.</summary>
    [DataMember]
    public ushort ComputedPixelMin { get; set; }

    /// <summary>Computed white point.</summary>
    [DataMember]
    public ushort ComputedPixelMax { get; set; }

    /// <summary>Largest intensity of the camera.</summary>
    [DataMember]
    public ushort CameraPixelMax { get; set; }

    /// <summary>Full scale of the camera (255 for 8-bit).</summary>
    [DataMember]
    public int CameraScale { get; set; }

    /// <summary>Gamma of the display mapping.</summary>
    [DataMember]
    public double Gamma { get; set; }

    /// <summary>Zero intensity is transparent.</summary>
    [DataMember]
    public bool ZeroIsTransparent { get; set; }

    /// <summary>Colour maps.</summary>
    [DataMember]
    public List<ColorMap> ColorMaps { get; set; } = new List<ColorMap>();

    /// <summary>Free metadata.</summary>
    [DataMember]
    public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
}

/// <summary>
/// A colour map of a channel.
/// </summary>
[DataContract]
public class ColorMap
{
    /// <summary>Colour.</summary>
    [DataMember]
    public System.Windows.Media.Color Color { get; set; }

    /// <summary>Solid colour rather than a ramp.</summary>
    [DataMember]
    public bool IsSolid { get; set; }

    /// <summary>Lowest intensity mapped.</summary>
    [DataMember]
    public ushort UserMinPixelIntensity { get; set; }

    /// <summary>Highest intensity mapped.</summary>
    [DataMember]
    public ushort UserMaxPixelIntensity { get; set; }
}
