using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Algorithms.Alignment.Factories;

/// <summary>
/// Creates border overlap aligners.
/// </summary>
public class BorderOverlapAlignerFactory
{
    /// <summary>An aligner reading tiles through the provider; the logger may be null.</summary>
    public BorderOverlapAligner Create(ILogger logger, ITileImageFactory tileImageProvider) => new BorderOverlapAligner(logger, tileImageProvider);
}
