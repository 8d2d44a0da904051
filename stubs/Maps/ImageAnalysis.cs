// Stand-in for the maker's Maps.Common.ImageAnalysis and Maps.Plugins.Interfaces libraries: histograms of large images.
using System;
using System.Linq;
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
    /// <summary>Fills a histogram from a large image, read in bands of rows.</summary>
    public class LargeImageHistogramCalculator : IDisposable
    {
        private ILargeImage image;
        private IHistogram histogram;

        /// <summary>Raised when the histogram is filled.</summary>
        public event EventHandler Finished;

        /// <summary>The image and the histogram to fill.</summary>
        public void Initialize(ILargeImage image, IHistogram histogram)
        {
            this.image = image;
            this.histogram = histogram;
        }

        /// <summary>
        /// Counts each pixel value v in bin (v - MinPixelIntensity) * (NumBins - 1) / (MaxPixelIntensity - MinPixelIntensity),
        /// clamped to the bins, then raises Finished.
        /// </summary>
        public void Run()
        {
            var h = this.histogram;
            var bins = h.Bins;
            long low = h.MinPixelIntensity, last = h.NumBins - 1, range = h.MaxPixelIntensity - low;
            ushort min = ushort.MaxValue, max = 0;
            int rows = Math.Max(1, (1 << 20) / this.image.Width);
            for (int top = 0; top < this.image.Height; top += rows)
            {
                foreach (var v in this.image.GetImageData(0, top, this.image.Width, Math.Min(rows, this.image.Height - top)).Pixels)
                {
                    bins[Math.Max(0, Math.Min(last, (v - low) * last / range))]++;
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
            }

            h.PixelMin = min;
            h.PixelMax = max;
            h.NumValues = bins.Sum();
            h.MaxValue = bins.Max();
            h.IsDirty = true;
            this.Finished?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }
}
