using System.Drawing;

namespace Rendario.Stitching.Algorithms.Blending.Factories;

/// <summary>
/// Creates simple blenders.
/// </summary>
public class SimpleBlenderFactory
{
    /// <summary>A blender with the canvas size, when given.</summary>
    public SimpleBlender Create(Size? customSize) => new SimpleBlender(customSize);
}

/// <summary>
/// Creates gradual blenders.
/// </summary>
public class EnhancedGradualBlenderFactory
{
    /// <summary>A blender with the canvas size, when given.</summary>
    public EnhancedGradualBlender Create(Size? customSize) => new EnhancedGradualBlender(customSize);
}
