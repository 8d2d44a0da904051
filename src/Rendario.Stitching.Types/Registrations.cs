using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using Rendario.Stitching.Algorithms.Alignment;

namespace Rendario.Stitching.Types;

/// <summary>
/// Which neighbour of a tile.
/// </summary>
public enum AdjacentPosition
{
    /// <summary>The tile in the column before.</summary>
    Left,

    /// <summary>The tile in the row before.</summary>
    Top,

    /// <summary>The tile in the column after.</summary>
    Right,

    /// <summary>The tile in the row after.</summary>
    Bottom
}

/// <summary>
/// The offset found between a tile and one of its neighbours.
/// </summary>
[DataContract]
public class TileRegistration
{
    /// <summary>Row of the registered tile.</summary>
    [DataMember]
    public int Row { get; set; }

    /// <summary>Column of the registered tile.</summary>
    [DataMember]
    public int Column { get; set; }

    /// <summary>Row of the neighbour.</summary>
    [DataMember]
    public int NeighborRow { get; set; }

    /// <summary>Column of the neighbour.</summary>
    [DataMember]
    public int NeighborColumn { get; set; }

    /// <summary>Position of the neighbour less the position of the tile, in pixels.</summary>
    [DataMember]
    public Point Offset { get; set; }

    /// <summary>How well the overlaps match, 0..1.</summary>
    [DataMember]
    public double Score { get; set; }

    /// <inheritdoc/>
    public override string ToString() => $"({this.Row},{this.Column})->({this.NeighborRow},{this.NeighborColumn}) {this.Offset} {this.Score:F3}";
}

/// <summary>
/// The registrations of a tile set.
/// </summary>
[CollectionDataContract]
public class TileRegistrationCollection : List<TileRegistration>
{
    /// <summary>Puts the registration in place of any between the same two tiles.</summary>
    public void Set(TileRegistration registration)
    {
        this.RemoveAll(r => (r.Row, r.Column, r.NeighborRow, r.NeighborColumn) == (registration.Row, registration.Column, registration.NeighborRow, registration.NeighborColumn) ||
                            (r.Row, r.Column, r.NeighborRow, r.NeighborColumn) == (registration.NeighborRow, registration.NeighborColumn, registration.Row, registration.Column));
        this.Add(registration);
    }
}

/// <summary>
/// Options of a registration.
/// </summary>
[DataContract]
public class RegistrationOptions
{
    /// <summary>The kind of image data, which sets the aligner's preset.</summary>
    [DataMember]
    public BorderOverlapAligner.TypeOfImageDataType TypeOfImageData { get; set; }
}

/// <summary>
/// How positions are calculated.
/// </summary>
public enum OptimizationOptions
{
    /// <summary>Several passes, dropping registrations that disagree.</summary>
    Full,

    /// <summary>One fast pass over the registrations as they are.</summary>
    Recalcualte
}
