using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;

namespace Rendario.Stitching.Types;

/// <summary>
/// A set of overlapping tiles laid out on a row/column grid.
/// </summary>
[DataContract]
public class TileSet
{
    /// <summary>The tiles of the set.</summary>
    [DataMember]
    public TileCollection Tiles { get; set; } = new TileCollection();

    /// <summary>Width of a tile image in pixels.</summary>
    [DataMember]
    public int TileWidth { get; set; }

    /// <summary>Height of a tile image in pixels.</summary>
    [DataMember]
    public int TileHeight { get; set; }

    /// <summary>Nominal overlap between neighbouring tiles, as a fraction (0..1) of the tile size.</summary>
    [DataMember]
    public double Overlap { get; set; }

    /// <summary>Number of tiles.</summary>
    public int Count => this.Tiles.Count;

    /// <summary>
    /// The tiles that the cover holds an image for, each with the cover's image file;
    /// the positioning details are shared with this set's tiles.
    /// </summary>
    public TileSet ApplyCover(TileSetImageCover cover)
    {
        var tiles = this.Tiles.Where(t => cover.HasTileAt(t.Row, t.Column)).Select(t => new Tile
        {
            Row = t.Row,
            Column = t.Column,
            ImageFileFullPath = cover.TileAt(t.Row, t.Column).ImageFileFullPath,
            PositioningDetails = t.PositioningDetails
        });
        var tileSet = (TileSet)this.MemberwiseClone();
        tileSet.Tiles = new TileCollection();
        tileSet.Tiles.AddRange(tiles);
        return tileSet;
    }
}

/// <summary>
/// The tiles of a tile set, addressed by row and column.
/// </summary>
[CollectionDataContract]
public class TileCollection : List<Tile>
{
    /// <summary>Whether a tile stands at the row and column.</summary>
    public bool HasTileAt(int row, int column) => this.TileAt(row, column) != null;

    /// <summary>The tile at the row and column, null when there is none.</summary>
    public Tile TileAt(int row, int column) => this.FirstOrDefault(t => t != null && t.Row == row && t.Column == column);
}

/// <summary>
/// The image file of each tile that a channel covers.
/// </summary>
[CollectionDataContract]
public class TileSetImageCover : TileCollection
{
}

/// <summary>
/// One tile: its grid place, its image file and its position.
/// </summary>
[DataContract]
public class Tile
{
    /// <summary>Grid row.</summary>
    [DataMember]
    public int Row { get; set; }

    /// <summary>Grid column.</summary>
    [DataMember]
    public int Column { get; set; }

    /// <summary>Full path of the tile's image file.</summary>
    [DataMember]
    public string ImageFileFullPath { get; set; }

    /// <summary>Where the tile stands.</summary>
    [DataMember]
    public TilePositioningDetails PositioningDetails { get; set; } = new TilePositioningDetails();

    /// <inheritdoc/>
    public override string ToString() => $"Tile({this.Row},{this.Column})";
}

/// <summary>
/// The initial and the computed position of a tile, in pixels.
/// </summary>
[DataContract]
public class TilePositioningDetails
{
    /// <summary>The initial (grid or stage) position; empty when the tile was never placed.</summary>
    [DataMember]
    public Point UnalignedPosition { get; set; }

    /// <summary>The position computed from the registrations.</summary>
    [DataMember]
    public Point Position { get; set; }
}
