/*
 * Asks for an image file to be drawn into a pyramid at DestRect. As the tests show, SubRect shifts
 * the image by its location and sets its size, and DeleteImageAfter removes the file afterwards.
 */
using System.Drawing;
using System.Runtime.Serialization;

namespace Rendario.PyramidService.Types
{
    [DataContract]
    public class ImagePyramidDrawImageOptions
    {
        [DataMember]
        public ImagePyramidParameters ImagePyramidParameters { get; set; } = new ImagePyramidParameters();

        [DataMember]
        public string FullImagePath { get; set; } = "";

        [DataMember]
        public Rectangle DestRect { get; set; }

        [DataMember]
        public Rectangle SubRect { get; set; }

        [DataMember]
        public bool DeleteImageAfter { get; set; }
    }
}
