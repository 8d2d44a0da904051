/*
 * Keeps one ImagePyramid per Guid and builds it on first request, from the definition file under
 * the pyramid location or from defaults when that file can't be read. Each pyramid gets its own
 * bitmap cache and a tile provider chosen by pixel format, and the three are stored together in
 * the dictionary. Get and PyramidUpdated share one lock over that dictionary; PyramidUpdated drops
 * an entry so that the next Get rebuilds it from disk. Detail-cache updates raised by a pyramid
 * are mapped back to its Guid and raised again as ImagePyramidChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common;
using Rendario.Applications.Common.Utils;

using Rendario.Logging;
using Rendario.Types;
using Rendario.Stitching.Types;
using System.Drawing;
using System.Threading;
using System.Drawing.Imaging;
using System.Globalization;

namespace Rendario.Stitching.Service
{
    internal class ImagePyramidCache
    {
        #region constants

        /// <summary>
        /// Used only when no definition file could be read; an existing file supplies its own tile
        /// size and step.
        /// </summary>
        private static readonly Size DefaultPyramidTileSize = new Size(1024, 1024);
        private static readonly int DefaultPyramidStep = 2;
        /// <summary>
        /// Multiplied by 1024 * 1024 before it reaches the bitmap cache, so 150 becomes 157286400;
        /// a value of zero or less would select the cache's parameterless constructor.
        /// </summary>
        private readonly int DefaultCacheSize = 150;

        #endregion

        #region fields

        /// <summary>
        /// Guards the dictionary for Get and PyramidUpdated; CreatePyramid and DestroyPyramid
        /// expect the caller to already hold it.
        /// </summary>
        private readonly object syncObject = new object();
        private readonly Dictionary<Guid, PyramidRecord> pyramids = new Dictionary<Guid,PyramidRecord>();

        #endregion

        #region contructors

        public ImagePyramidCache()
        {
        }

        #endregion

        #region methods

        /// <summary>
        /// Returns whatever ReadDefinitionFile returns, and lets its exceptions propagate to the
        /// caller.
        /// </summary>
        private Rendario.Applications.Common.Pyramid.ImagePyramid.PyramidParameters GetPyramidParameters(string pyramidLocation)
        {
            Rendario.Applications.Common.Pyramid.ImagePyramid.PyramidParameters parameters = null;
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Culture-sensitive parsing inside the read uses the invariant culture; the
                // finally block puts back the caller's culture even if the read throws.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                parameters = Rendario.Applications.Common.Pyramid.ImagePyramid.ReadDefinitionFile(pyramidLocation);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }
            return parameters;
        }

        /// <summary>
        /// Returns the new pyramid after registering it under sourceData.Guid, or null after
        /// logging if any step throws.
        /// </summary>
        private Rendario.Applications.Common.Pyramid.ImagePyramid CreatePyramid(ImagePyramidParameters sourceData)
        {
            Rendario.Applications.Common.Pyramid.ImagePyramid imagePyramid = null;
            try
            {
                string pyramidLocation = sourceData.PyramidLocation;

                Rendario.Applications.Common.Pyramid.ImagePyramid.PyramidParameters existingParameters = null;
                // A missing or unreadable definition file is not an error here: existingParameters
                // stays null and the defaults below are used.
                try { existingParameters = GetPyramidParameters(pyramidLocation); } catch { }

                string filePathTemplate;
                Point imagePos = new Point();
                Size tileSize = DefaultPyramidTileSize;
                Size imageSize;
                int step = DefaultPyramidStep;
                 SizeLength pixelSize = null;
                SizeLength physicalSize = null;

                // update the parameters
                if (existingParameters != null)
                {
                    filePathTemplate = existingParameters.FilePathTemplate;
                    tileSize = existingParameters.TileSize;
                    step = existingParameters.Step;
                    imagePos = existingParameters.ImagePos;
                    imageSize = existingParameters.ImageSize;
                    pixelSize = existingParameters.PixelSize;
                    physicalSize = existingParameters.PhysicalSize;
                }
                else
                {
                    // Fresh pyramid: origin (0,0), the default 1024x1024 tiles and step 2, the
                    // size of the view rectangle, and no pixel or physical size.
                    filePathTemplate = "l_{l}\\c_{c}\\tile_{r}.tif";
                    imageSize = sourceData.TileLayerViewRect.Size;
                }

                PerseusBitmapCache cache = null;

                if (DefaultCacheSize > 0)
                {
                    cache = new PerseusBitmapCache(DefaultCacheSize * 1024 * 1024);
                }
                else
                {
                    cache = new PerseusBitmapCache();
                }

                ITileImageProvider tileImageProvider = null;
                // 8-bit indexed and 16-bit grayscale each have a plain provider and one used when
                // ChangeZeroColor is set; every other format uses the general provider. All of
                // them read tiles from the "data" folder under the pyramid location.
                switch (sourceData.PixelFormat)
                {
                    case PixelFormat.Format8bppIndexed:
                        if (sourceData.ChangeZeroColor)
                            tileImageProvider = new TransparentGrayscaleTileImageProvider(Path.Combine(pyramidLocation, "data"), tileSize, filePathTemplate, cache, false);
                        else
                            tileImageProvider = new GrayscaleTileImageProvider(Path.Combine(pyramidLocation, "data"), tileSize, filePathTemplate, cache, false);
                        break;
                    case PixelFormat.Format16bppGrayScale:
                        if (sourceData.ChangeZeroColor)
                            tileImageProvider = new TransparetnGray16TileImageProvider(Path.Combine(pyramidLocation, "data"), tileSize, filePathTemplate, cache, false);
                        else
                            tileImageProvider = new Gray16TileImageProvider(Path.Combine(pyramidLocation, "data"), tileSize, filePathTemplate, cache, false);
                        break;
                    default:
                        tileImageProvider = new PerseusTileImageProvider(Path.Combine(pyramidLocation, "data"), tileSize, filePathTemplate, cache, false);
                        break;
                }

                imagePyramid = new Rendario.Applications.Common.Pyramid.ImagePyramid(tileSize, imagePos, imageSize, step, tileImageProvider);
                imagePyramid.PhysicalSize = physicalSize;
                imagePyramid.PixelSize = pixelSize;
                // The handler finds the Guid by comparing references, so this same instance must
                // be the one stored in the dictionary below.
                imagePyramid.DetailCacheUpdated += new EventHandler<DetailCacheUpdatedEventArgs>(imagePyramid_DetailCacheUpdated);

                // Add throws if the Guid is already present; Get checks for that before calling
                // here.
                pyramids.Add(sourceData.Guid, new PyramidRecord(imagePyramid, tileImageProvider, cache));
            }
            catch (Exception ex)
            {
                Log.WriteException("Error while trying to initilize image pyramid", "InternalError", "ImagePyramidCache", ex);
                // Cleanup only happens if the failure came after construction; earlier failures
                // leave nothing to undo.
                if (imagePyramid != null)
                {
                    pyramids.Remove(sourceData.Guid);
                    imagePyramid.DetailCacheUpdated -= imagePyramid_DetailCacheUpdated;
                    imagePyramid.Dispose();
                    imagePyramid = null;
                }
            }
            return imagePyramid;
        }

        /// <summary>
        /// Unknown Guids are ignored. The handler is detached before Dispose so a disposed pyramid
        /// can no longer raise changes.
        /// </summary>
        private void DestroyPyramid(Guid guid)
        {
            PyramidRecord pyramidRecord;
            if (pyramids.TryGetValue(guid, out pyramidRecord))
            {
                pyramids.Remove(guid);
                pyramidRecord.ImagePyramid.DetailCacheUpdated -= imagePyramid_DetailCacheUpdated;
                pyramidRecord.ImagePyramid.Dispose();
            }
        }

        /// <summary>
        /// Scans the dictionary for the entry holding the sending pyramid and raises the change for
        /// the first match only; if no entry matches, nothing is raised.
        /// </summary>
        private void imagePyramid_DetailCacheUpdated(object sender, DetailCacheUpdatedEventArgs e)
        {
            Rendario.Applications.Common.Pyramid.ImagePyramid pyramid = (Rendario.Applications.Common.Pyramid.ImagePyramid)sender;
            foreach (KeyValuePair<Guid, PyramidRecord> de in pyramids)
            {
                if (de.Value.ImagePyramid == pyramid)
                {
                    OnImagePyramidChanged(de.Key, e.ImageRectangle);
                    break;
                }
            }
        }

        #endregion

        #region public members

        public event EventHandler<ImagePyramidChangedEventArgs> ImagePyramidChanged;

        private void OnImagePyramidChanged(Guid pyramidId, Rectangle updateRect)
        {
            // Copying the delegate to a local first means a subscriber removed between the null
            // check and the call can't cause a null invocation.
            EventHandler<ImagePyramidChangedEventArgs> e = ImagePyramidChanged;
            if (e != null)
            {
                e(this, new ImagePyramidChangedEventArgs(pyramidId, updateRect));
            }
        }

        /// <summary>
        /// Returns the cached pyramid for sourceData.Guid, creating it on a miss; the other fields
        /// of sourceData only matter when the pyramid is created.
        /// </summary>
        public Rendario.Applications.Common.Pyramid.ImagePyramid Get(ImagePyramidParameters sourceData)
        {
            lock (syncObject)
            {
                PyramidRecord existing;
                if (pyramids.TryGetValue(sourceData.Guid, out existing))
                {
                    return existing.ImagePyramid;
                }
                // A failed creation stores nothing, so the next call for the same Guid tries
                // again.
                var createdPyramid = CreatePyramid(sourceData);
                if (createdPyramid != null)
                {
                    return createdPyramid;
                }
                return null;
            }
        }

        /// <summary>
        /// Call after the pyramid's files change on disk; the next Get reloads its definition.
        /// </summary>
        public void PyramidUpdated(Guid guid)
        {
            lock (syncObject)
            {
                DestroyPyramid(guid);
            }
        }

        #endregion

        /// <summary>
        /// Keeps the pyramid together with the tile provider and bitmap cache that were created for
        /// it.
        /// </summary>
        private class PyramidRecord
        {
            public Rendario.Applications.Common.Pyramid.ImagePyramid ImagePyramid { get; private set; }
            public ITileImageProvider TileImageProvider { get; private set; }
            public Rendario.Applications.Common.PerseusBitmapCache BitmapCache { get; private set; }

            public PyramidRecord(Rendario.Applications.Common.Pyramid.ImagePyramid imagePyramid, ITileImageProvider tileImageProvider, Rendario.Applications.Common.PerseusBitmapCache bitmapCache)
            {
                ImagePyramid = imagePyramid;
                TileImageProvider = tileImageProvider;
                BitmapCache = bitmapCache;
            }
        }
    }
}
