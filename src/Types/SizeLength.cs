using System.Runtime.Serialization;

namespace Rendario.Types
{
    // A width and a height as physical lengths.
    [DataContract]
    public struct SizeLength
    {
        /// <summary>
        /// No unit is recorded, so sender and reader must agree on one.
        /// </summary>
        [DataMember]
        public double Width;

        [DataMember]
        public double Height;
    }
}
