/*
 * Carries the area, in image coordinates and clipped to the image, that a drawn image changed.
 */
using System;
using System.Drawing;

namespace Maps.Common.Pyramid
{
    public class DetailCacheUpdatedEventArgs : EventArgs
    {
        public DetailCacheUpdatedEventArgs(Rectangle imageRectangle)
        {
            ImageRectangle = imageRectangle;
        }

        public Rectangle ImageRectangle { get; }
    }
}
