using System.ServiceModel;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.ServiceInterfaces;

/// <summary>
/// The stitching service. Each long operation returns at once; its outcome reaches the client through
/// <see cref="IStitchingServiceCallback"/>.
/// </summary>
[ServiceContract(CallbackContract = typeof(IStitchingServiceCallback))]
public interface IStitchingService
{
    /// <summary>Registers the tile at row, column against the given neighbours.</summary>
    [OperationContract]
    void RegisterTile(TileSet tileSet, TileRegistrationCollection registrations, int row, int column, AdjacentPosition[] neighborsToRegister, RegistrationOptions options);

    /// <summary>Calculates the position of every tile from the registrations.</summary>
    [OperationContract]
    void CalculatePositions(TileSet tileSet, TileRegistrationCollection registrations, OptimizationOptions options);

    /// <summary>Optimises the tiles.</summary>
    [OperationContract]
    void OptimizeTiles(TileSet tileSet, TileRegistrationCollection registrations, int numberOfPasses);

    /// <summary>Stitches the tile set into one image.</summary>
    [OperationContract]
    void StitchImages(TileSet tileSet, TileRegistrationCollection registrations, StitchedFileFormat targetFormat, StitchingOptions options);

    /// <summary>Aborts the running operation.</summary>
    [OperationContract]
    void AbortCurrentOperation();

    /// <summary>True while the service takes operations.</summary>
    [OperationContract]
    bool Ping();

    /// <summary>Asks the service to quit once its operations are done (one way: the host closes as it ends).</summary>
    [OperationContract(IsOneWay = true)]
    void Quit();
}
