/*
 * Event data naming the changed pyramid by Guid and giving the changed area; ImagePyramidUpdater
 * passes Rectangle.Empty after a resize or a size mismatch.
 */
using System;
using System.Drawing;

namespace Rendario.PyramidService.Service
{
    public class ImagePyramidChangedEventArgs : EventArgs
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
