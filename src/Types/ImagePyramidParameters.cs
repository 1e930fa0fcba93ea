/*
 * Identifies a pyramid to the service: Guid keys its handling, PyramidLocation holds its
 * definition and tiles, PixelFormat sets the sample layout, and TileLayerViewRect the image size
 * as the client sees it.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace Rendario.PyramidService.Types
{
    [DataContract]
    public class ImagePyramidParameters
    {
        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public string PyramidLocation { get; set; } = "";

        [DataMember]
        public PixelFormat PixelFormat { get; set; }

        [DataMember]
        public bool? ChangeZeroColor { get; set; }

        [DataMember]
        public Rectangle TileLayerViewRect { get; set; }
    }
}
