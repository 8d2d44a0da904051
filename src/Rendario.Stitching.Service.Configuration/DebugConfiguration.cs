namespace Rendario.Stitching.Service.Configuration;

/// <summary>
/// Debug switches: each breaks into the debugger when its operation starts.
/// </summary>
public class DebugConfiguration
{
    /// <summary>Break at each registration.</summary>
    public bool DebugRegistration { get; set; }

    /// <summary>Break at each stitching.</summary>
    public bool DebugStitching { get; set; }

    /// <summary>Break at each position calculation or optimisation.</summary>
    public bool DebugOptimization { get; set; }
}
