/*
 * Holds a fixed-size array of bin counts over the intensity range MinPixelIntensity to
 * MaxPixelIntensity, together with the observed PixelMin and PixelMax, and derives clip levels
 * from it. Bin i stands for intensity MinPixelIntensity + i * (MaxPixelIntensity -
 * MinPixelIntensity) / (NumBins - 1). GetPixelMin and GetPixelMax walk cumulative counts from
 * either end to find the levels that cut off a given percentage of samples. NumValues feeds the
 * tail walks and MaxValue the normalizing methods, so both must match the bins. The data can be
 * copied, cleared, serialized by data contract, or saved to and loaded from a small XML file under
 * the invariant culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using Maps.Plugins.Interfaces;

namespace Rendario.Stitching.Service
{
    [DataContract(IsReference = true)]
    class Histogram : IHistogram
    {
        /// <summary>
        /// Exposed directly through Bins. In the array constructor it is the caller's own array,
        /// not a copy.
        /// </summary>
        [DataMember]
        private readonly long[] bins;

        /// <summary>
        /// Number of bins
        /// </summary>
        [DataMember]
        private readonly int numBins;

        [DataMember]
        public ushort MinPixelIntensity { get; set; }

        [DataMember]
        public ushort MaxPixelIntensity { get; set; }

        [DataMember]
        public ushort PixelMin { get; set; }

        [DataMember]
        public ushort PixelMax { get; set; }

        [DataMember]
        public long MaxValue { get; set; }

        [DataMember]
        public long NumValues { get; set; }

        public Histogram(int numBins)
        {
            // MaxValue stays 0, and PixelMin and PixelMax start inverted at ushort.MaxValue and 0,
            // so an empty histogram spans the full ushort range with no observed pixels.
            this.numBins = numBins;
            bins = new long[numBins];
            NumValues = 0;
            MinPixelIntensity = 0;
            MaxPixelIntensity = ushort.MaxValue;
            PixelMin = ushort.MaxValue;
            PixelMax = 0;
            IsDirty = true;
        }

        public Histogram(long[] bins, ushort minPixelIntensity, ushort maxPixelIntensity, ushort pixelMin, ushort pixelMax)
        {
            numBins = bins.Length;
            this.bins = bins;
            // Totals are derived from the supplied counts. MaxValue starts at 0, so an all-zero
            // array leaves it at 0.
            foreach (var v in bins)
            {
                NumValues += v;
                if (v > MaxValue)
                {
                    MaxValue = v;
                }
            }
            MinPixelIntensity = minPixelIntensity;
            MaxPixelIntensity = maxPixelIntensity;
            PixelMin = pixelMin;
            PixelMax = pixelMax;
            IsDirty = true;
        }

        public int NumBins => numBins;
        public long[] Bins => bins;

        public Histogram Clone()
        {
            // The clone gets its own array, so later changes on either side do not reach the
            // other. IsDirty is not copied and is true on the clone.
            var o = new Histogram(numBins);
            for (var i = 0; i < numBins; i++)
            {
                o.bins[i] = bins[i];
            }
            o.MaxValue = MaxValue;
            o.NumValues = NumValues;
            o.MaxPixelIntensity = MaxPixelIntensity;
            o.MinPixelIntensity = MinPixelIntensity;
            o.PixelMax = PixelMax;
            o.PixelMin = PixelMin;
            return o;
        }

        public void Reset()
        {
            // Only counts are cleared. The intensity range and PixelMin and PixelMax keep their
            // values.
            for (var i = 0; i < numBins; i++)
            {
                bins[i] = 0;
            }
            MaxValue = 0;
            NumValues = 0;
            IsDirty = true;
        }


        public void WriteToFile(string fullPath)
        {
            var currentCulture = Thread.CurrentThread.CurrentCulture;
            // Invariant culture fixes how numbers are written, so ReadFromFile can parse them
            // under any culture. The caller's culture is restored in finally even if Save throws.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var xdoc = new XmlDocument();
                // The file holds one Histogram root with a NumBins attribute, one Bin element per
                // bin with Index and Value attributes, then MinPixelIntensity, MaxPixelIntensity,
                // PixelMin and PixelMax as text elements.
                var xnodeHistogram = xdoc.CreateElement("Histogram");

                xnodeHistogram.SetAttribute("NumBins", NumBins.ToString());

                //Populating bins
                for (var i = 0; i < NumBins; i++)
                {
                    var xnodeBin = xdoc.CreateElement("Bin");
                    xnodeBin.SetAttribute("Index", i.ToString());
                    xnodeBin.SetAttribute("Value", Bins[i].ToString());

                    xnodeHistogram.AppendChild(xnodeBin);
                }

                var xnodeMinPixelIntensity = xdoc.CreateElement("MinPixelIntensity");
                xnodeMinPixelIntensity.InnerText = MinPixelIntensity.ToString();
                xnodeHistogram.AppendChild(xnodeMinPixelIntensity);

                var xnodeMaxPixelIntensity = xdoc.CreateElement("MaxPixelIntensity");
                xnodeMaxPixelIntensity.InnerText = MaxPixelIntensity.ToString();
                xnodeHistogram.AppendChild(xnodeMaxPixelIntensity);

                var xnodePixelMin = xdoc.CreateElement("PixelMin");
                xnodePixelMin.InnerText = PixelMin.ToString();
                xnodeHistogram.AppendChild(xnodePixelMin);

                var xnodePixelMax = xdoc.CreateElement("PixelMax");
                xnodePixelMax.InnerText = PixelMax.ToString();
                xnodeHistogram.AppendChild(xnodePixelMax);

                xdoc.AppendChild(xnodeHistogram);

                //Saving XML with definition
                xdoc.Save(fullPath);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }

        public static Histogram ReadFromFile(string fullPath)
        {
            Histogram histogram = null;
            // A missing file raises ArgumentException outside the try, so it is not wrapped as
            // InvalidDataException.
            if (File.Exists(fullPath))
            {
                var currentCulture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                try
                {
                    var xdoc = new XmlDocument();
                    // With no resolver, DTDs or external entities referenced by the file are not
                    // fetched while loading.
                    xdoc.XmlResolver = null;
                    xdoc.Load(fullPath);
                    var xnodeHistogram = xdoc.SelectSingleNode("Histogram") as XmlElement;
                    var numBins = int.Parse(xnodeHistogram.GetAttribute("NumBins"));
                    // Bins not listed in the file stay 0. An Index outside 0 to NumBins - 1, a
                    // missing root element or an unparsable number all end in the catch below.
                    var bins = new long[numBins];

                    var xnodeBins = xnodeHistogram.SelectNodes("Bin");
                    foreach (XmlNode xnodeBin in xnodeBins)
                    {
                        var xmlElem = xnodeBin as XmlElement;
                        var index = int.Parse(xmlElem.GetAttribute("Index"));
                        var value = long.Parse(xmlElem.GetAttribute("Value"));
                        bins[index] = value;
                    }

                    var minPixelIntensityNode = xnodeHistogram.SelectSingleNode("MinPixelIntensity") as XmlElement;
                    // Absent elements default to 0. A file without MaxPixelIntensity therefore
                    // loads with a range of 0 to 0, not the ushort.MaxValue the counting
                    // constructor uses.
                    var minPixelIntensity = minPixelIntensityNode != null ? ushort.Parse(minPixelIntensityNode.InnerText) : (ushort)0;

                    var maxPixelIntensityNode = xnodeHistogram.SelectSingleNode("MaxPixelIntensity") as XmlElement;
                    var maxPixelIntensity = maxPixelIntensityNode != null ? ushort.Parse(maxPixelIntensityNode.InnerText) : (ushort)0;

                    var pixelMinNode = xnodeHistogram.SelectSingleNode("PixelMin") as XmlElement;
                    var pixelMin = pixelMinNode != null ? ushort.Parse(pixelMinNode.InnerText) : (ushort)0;

                    var pixelMaxNode = xnodeHistogram.SelectSingleNode("PixelMax") as XmlElement;
                    var pixelMax = pixelMaxNode != null ? ushort.Parse(pixelMaxNode.InnerText) : (ushort)0;

                    // The array constructor recomputes NumValues and MaxValue from the loaded
                    // bins, because neither is stored in the file.
                    histogram = new Histogram(bins, minPixelIntensity, maxPixelIntensity, pixelMin, pixelMax);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException("Invalid definition file.", ex);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = currentCulture;
                }
            }
            else
            {
                throw new ArgumentException("Definition file does not exist: " + fullPath);
            }

            return histogram;
        }

        public bool IsDirty { get; set; }

        public double GetNormalizedBin(int index)
        {
            // Scales a count so the fullest bin gives 1.0. With MaxValue 0 the double division
            // yields NaN or infinity instead of throwing.
            return bins[index] / (double)MaxValue;
        }

        public double GetAggregatedNormalizedBin(int index, int aggregationFactor, int maxValue)
        {
            double value = 0;
            // Sums maxValue / aggregationFactor consecutive bins starting at index *
            // aggregationFactor and skips positions past the end. For example, index 2 with factor
            // 4 and maxValue 16 sums bins 8 to 11, while factor 2 with maxValue 16 sums eight bins
            // from 4, overlapping the next index. A zero aggregationFactor throws
            // DivideByZeroException.
            for (var i = index * aggregationFactor; i < index * aggregationFactor + maxValue / aggregationFactor; i++)
            {
                if (i < bins.Length)
                {
                    value += bins[i];
                }
            }
            return value / MaxValue;
        }

        public ushort GetPixelMin(float blackTailPercent)
        {
            // Samples in the dark tail, truncated: 1000 values at 1 percent give 10.
            var numTailSamples = (long)(NumValues * blackTailPercent / 100);

            // Walks up until the running total covers the tail, then maps that bin to an
            // intensity. If the first bins hold 4 and 8, the tail of 10 is covered at i = 1, and a
            // range of 0 to 65535 over 256 bins gives 1 * 65535 / 255 = 257. With non-negative
            // counts, zero percent stops at bin 0 and returns MinPixelIntensity.
            for (var i = 0; i < numBins; i++)
            {
                numTailSamples -= bins[i];
                if (numTailSamples <= 0)
                {
                    return (ushort)(MinPixelIntensity + i * (MaxPixelIntensity - MinPixelIntensity) / (numBins > 1 ? numBins - 1 : 1));
                }
            }
            // Reached when the counts never cover the tail, for example with a percentage above
            // 100.
            return MaxPixelIntensity;
        }

        public ushort GetPixelMax(float whiteTailPercent, float blackTailPercent)
        {
            // Same walk for the bright tail, from the top bin down.
            var numTailSamples = (long)(NumValues * whiteTailPercent / 100);

            for (var i = numBins - 1; i >= 0; i--)
            {
                numTailSamples -= bins[i];
                if (numTailSamples <= 0)
                {
                    // Converts the dark level back to its bin and forces the bright bin to be at
                    // least one above it, capped at the last bin. A dark level of 257 on 0 to
                    // 65535 over 256 bins gives minBin 257 * 255 / 65535 = 1, so a walk stopping
                    // at bin 1 is raised to bin 2, giving intensity 514.
                    var minBin = (GetPixelMin(blackTailPercent) - MinPixelIntensity) * (numBins > 1 ? numBins - 1 : 1) / Math.Max(MaxPixelIntensity - MinPixelIntensity, 1);
                    i = Math.Max(i, Math.Min(numBins - 1, minBin + 1));
                    return (ushort)(MinPixelIntensity + i * (MaxPixelIntensity - MinPixelIntensity) / (numBins > 1 ? numBins - 1 : 1));
                }
            }
            // Reached when the counts never cover the bright tail, as with a percentage above 100.
            return MinPixelIntensity;
        }
    }
}
