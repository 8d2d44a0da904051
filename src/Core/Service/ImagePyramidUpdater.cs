/*
 * Draws images into cached pyramids and resizes them, getting each pyramid through an
 * ImagePyramidCache it owns. Each operation locks the pyramid instance, checks that its image size
 * still equals the requested view rectangle's size, does the work and raises ImagePyramidChanged.
 * On a size mismatch it does no work and raises the event with Rectangle.Empty instead.
 * PyramidUpdated is passed straight on to the cache.
 */
using System;

using Rendario.Applications.Common.Utils;

using Rendario.Logging;
using Rendario.Stitching.Types;
using System.Drawing;


namespace Rendario.Stitching.Service
{
    internal class ImagePyramidUpdater
    {
        #region fields

        private readonly ImagePyramidCache imagePyramidCache;

        #endregion

        #region consturctors

        public ImagePyramidUpdater()
        {
            imagePyramidCache = new ImagePyramidCache();
        }

        /// <summary>
        /// Raises this class's own event again, keeping the pyramid id and the changed area.
        /// </summary>
        private void cache_ImagePyramidChanged(object sender, ImagePyramidChangedEventArgs e)
        {
            OnImageChanged(e.PyramidId, e.ChangedArea);
        }

        #endregion

        #region public members

        public event EventHandler<ImagePyramidChangedEventArgs> ImagePyramidChanged;

        private void OnImageChanged(Guid pyramidId, Rectangle updateRect)
        {
            EventHandler<ImagePyramidChangedEventArgs> e = ImagePyramidChanged;
            if (e != null)
            {
                e(this, new ImagePyramidChangedEventArgs(pyramidId, updateRect));
            }
        }

        /// <summary>
        /// Does nothing when the cache returns null.
        /// </summary>
        public void DrawImage(ImagePyramidDrawImageOptions options)
        {
            var imagePyramid = imagePyramidCache.Get(options.ImagePyramidParameters);

            if (imagePyramid != null)
            {
                // Locking on the pyramid means a draw and a resize on the same pyramid never
                // overlap, even when they come from different threads.
                lock (imagePyramid)
                {
                    if (imagePyramid.ImageSize != options.ImagePyramidParameters.TileLayerViewRect.Size)
                    {
                        OnImageChanged(options.ImagePyramidParameters.Guid, Rectangle.Empty);
                        return;
                    }

                    Rectangle destRect = options.DestRect;

                    // A non-empty SubRect moves the target by its top-left and uses its size:
                    // DestRect (100,200,512,512) with SubRect (10,20,64,32) gives (110,220,64,32).
                    if (!options.SubRect.IsEmpty)
                    {
                        destRect.X += options.SubRect.Left;
                        destRect.Y += options.SubRect.Top;
                        destRect.Width = options.SubRect.Width;
                        destRect.Height = options.SubRect.Height;
                    }
                    imagePyramid.DrawImage(options.FullImagePath, destRect);

                    // Reports the whole DestRect, not the rectangle narrowed by SubRect.
                    OnImageChanged(options.ImagePyramidParameters.Guid, options.DestRect);
                }
            }
        }

        /// <summary>
        /// Does nothing when the cache returns null.
        /// </summary>
        public void ResizePyramid(ImagePyramidResizeOptions options)
        {
            var imagePyramid = imagePyramidCache.Get(options.ImagePyramidParameters);

            if (imagePyramid != null)
            {
                lock (imagePyramid)
                {
                    if (imagePyramid.ImageSize != options.ImagePyramidParameters.TileLayerViewRect.Size)
                    {
                        OnImageChanged(options.ImagePyramidParameters.Guid, Rectangle.Empty);
                        return;
                    }

                    // Grows the pyramid by the given extent on each side, then saves the new
                    // geometry to the definition files so that a later rebuild from disk reads it.
                    imagePyramid.Inflate(options.LeftExtent, options.TopExtent, options.RightExtent, options.BottomExtent);
                    imagePyramid.PhysicalSize = options.PhysicalSize;
                    imagePyramid.PixelSize = options.PixelSize;
                    imagePyramid.WriteDefinitionFiles(options.ImagePyramidParameters.PyramidLocation);
                    OnImageChanged(options.ImagePyramidParameters.Guid, Rectangle.Empty);
                }
            }
        }

        public void PyramidUpdated(Guid guid)
        {
            imagePyramidCache.PyramidUpdated(guid);
        }

        #endregion
    }
}
