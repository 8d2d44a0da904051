using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Rendario.Stitching.Types;

/// <summary>
/// The outcome of an operation over a tile set.
/// </summary>
[DataContract]
public class TileSetWorkerResults
{
    private string errorMessage;

    /// <summary>Success or failure.</summary>
    public enum OperationResult
    {
        /// <summary>Done.</summary>
        Success,

        /// <summary>Failed; see the error message.</summary>
        Failed
    }

    /// <summary>Success or failure.</summary>
    [DataMember]
    public OperationResult ExecutionResult { get; set; }

    /// <summary>The exception that failed the operation (not sent).</summary>
    public Exception Exception { get; set; }

    /// <summary>Message of the exception that failed the operation.</summary>
    [DataMember]
    public string ErrorMessage
    {
        get => this.errorMessage ?? this.Exception?.Message;
        set => this.errorMessage = value;
    }

    /// <summary>Number of tiles processed.</summary>
    [DataMember]
    public int NumberOfProcessedTiles { get; set; }

    /// <inheritdoc/>
    public override string ToString() => $"{this.ExecutionResult}, {this.NumberOfProcessedTiles} tiles {this.ErrorMessage}";
}

/// <summary>Results of a registration.</summary>
[DataContract]
public class ImageRegistrationResults
{
    /// <summary>The tile set.</summary>
    [DataMember]
    public TileSet TileSet { get; set; }

    /// <summary>Outcome.</summary>
    [DataMember]
    public TileSetWorkerResults OperationResults { get; set; }

    /// <summary>All registrations, the new ones included.</summary>
    [DataMember]
    public TileRegistrationCollection Registrations { get; set; }
}

/// <summary>Results of a position calculation.</summary>
[DataContract]
public class PositioningResults
{
    /// <summary>The tile set with the calculated positions.</summary>
    [DataMember]
    public TileSet TileSet { get; set; }

    /// <summary>Outcome.</summary>
    [DataMember]
    public TileSetWorkerResults OperationResults { get; set; }
}

/// <summary>Results of an optimisation.</summary>
[DataContract]
public class OptimizationResults
{
    /// <summary>The tile set.</summary>
    [DataMember]
    public TileSet TileSet { get; set; }

    /// <summary>The registrations.</summary>
    [DataMember]
    public TileRegistrationCollection Registrations { get; set; }

    /// <summary>Outcome.</summary>
    [DataMember]
    public TileSetWorkerResults OperationResults { get; set; }
}

/// <summary>Results of a stitching.</summary>
[DataContract]
public class ImageStitchingResults
{
    /// <summary>Outcome.</summary>
    [DataMember]
    public TileSetWorkerResults OperationResults { get; set; }

    /// <summary>Whether the image was written.</summary>
    [DataMember]
    public bool Success { get; set; }

    /// <summary>The file written.</summary>
    [DataMember]
    public string TargetFilename { get; set; }

    /// <summary>The files written, one a channel.</summary>
    [DataMember]
    public List<string> MultiTargetFilenames { get; set; }

    /// <summary>Height of the image.</summary>
    [DataMember]
    public int TargetImageHeight { get; set; }

    /// <summary>Width of the image.</summary>
    [DataMember]
    public int TargetImageWidth { get; set; }
}
