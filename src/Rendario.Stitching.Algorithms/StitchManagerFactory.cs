namespace Rendario.Stitching.Algorithms;

/// <summary>
/// Creates stitch managers.
/// </summary>
public class StitchManagerFactory
{
    /// <summary>A new stitch manager with no parts.</summary>
    public StitchManager Create() => new StitchManager();
}
