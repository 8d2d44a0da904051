/*
 * Reports which pyramid changed, by its Guid, and the rectangle affected.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Rendario.Stitching.Service
{
    internal class ImagePyramidChangedEventArgs : EventArgs
    {
        public ImagePyramidChangedEventArgs(Guid pyramidId, Rectangle changedArea)
        {
            PyramidId = pyramidId;
            ChangedArea = changedArea;
        }
        public Guid PyramidId { get; set; }
        public Rectangle ChangedArea { get; set; }
    }
}
