using System.ServiceModel;
using Rendario.Stitching.Algorithms;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.ServiceInterfaces;

/// <summary>
/// What the service tells its client.
/// </summary>
public interface IStitchingServiceCallback
{
    /// <summary>Progress of the running operation.</summary>
    [OperationContract(IsOneWay = true)]
    void ProgressChanged(int progressPercentage, string status);

    /// <summary>State of the running operation.</summary>
    [OperationContract(IsOneWay = true)]
    void StateChanged(StitchManagerState state, string lastExceptionMessage, string statusMessage);

    /// <summary>A registration ended.</summary>
    [OperationContract(IsOneWay = true)]
    void RegistrationCompleted(ImageRegistrationResults results);

    /// <summary>A position calculation ended.</summary>
    [OperationContract(IsOneWay = true)]
    void PositionCalculationCompleted(PositioningResults results);

    /// <summary>An optimisation ended.</summary>
    [OperationContract(IsOneWay = true)]
    void OptimizationCompleted(OptimizationResults results);

    /// <summary>A stitching ended.</summary>
    [OperationContract(IsOneWay = true)]
    void StitchingCompleted(ImageStitchingResults results);
}
