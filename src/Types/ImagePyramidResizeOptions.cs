/*
 * Asks for a pyramid to grow by the four extents and to record the given physical and pixel sizes
 * in its definition. In the tests, Left 2, Top 1 and Bottom 3 turn a 4 x 4 image into 6 x 8.
 */
using System.Runtime.Serialization;
using Rendario.Types;

namespace Rendario.PyramidService.Types
{
    [DataContract]
    public class ImagePyramidResizeOptions
    {
        [DataMember]
        public ImagePyramidParameters ImagePyramidParameters { get; set; } = new ImagePyramidParameters();

        [DataMember]
        public int LeftExtent { get; set; }

        [DataMember]
        public int TopExtent { get; set; }

        [DataMember]
        public int RightExtent { get; set; }

        [DataMember]
        public int BottomExtent { get; set; }

        [DataMember]
        public SizeLength? PhysicalSize { get; set; }

        [DataMember]
        public SizeLength? PixelSize { get; set; }
    }
}
