// Stand-in for the maker's Maps.Common.ImageAnalysis and Maps.Plugins.Interfaces libraries: histograms of large images.
using System;
using Maps.Common.LargeImage;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Interfaces
{
    /// <summary>A histogram of pixel intensities.</summary>
    public interface IHistogram
    {
        /// <summary>Number of bins.</summary>
        int NumBins { get; }

        /// <summary>Count of each bin.</summary>
        long[] Bins { get; }

        /// <summary>Intensity of the first bin.</summary>
        ushort MinPixelIntensity { get; set; }

        /// <summary>Intensity of the last bin.</summary>
        ushort MaxPixelIntensity { get; set; }

        /// <summary>Least intensity seen.</summary>
        ushort PixelMin { get; set; }

        /// <summary>Greatest intensity seen.</summary>
        ushort PixelMax { get; set; }

        /// <summary>Largest bin count.</summary>
        long MaxValue { get; set; }

        /// <summary>Number of values counted.</summary>
        long NumValues { get; set; }

        /// <summary>Changed since last shown.</summary>
        bool IsDirty { get; set; }
    }
}

namespace Maps.Common.ImageAnalysis
{
    /// <summary>Fills a histogram from a large image.</summary>
    public class LargeImageHistogramCalculator : IDisposable
    {
        /// <summary>Raised when the histogram is filled.</summary>
        public event EventHandler Finished;

        /// <summary>The image and the histogram to fill.</summary>
        public void Initialize(ILargeImage image, IHistogram histogram) => throw new NotImplementedException();

        /// <summary>Counts the pixels, then raises Finished.</summary>
        public void Run() => throw new NotImplementedException();

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }
}
