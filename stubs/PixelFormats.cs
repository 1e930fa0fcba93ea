// Stand-in for WPF's System.Windows.Media.PixelFormat and PixelFormats: PresentationCore does not exist under Mono.
// A pixel format is known here by its name only; PixelFormats holds the formats that the pyramid service tells apart.
using System.Runtime.Serialization;

namespace System.Windows.Media
{
    [DataContract]
    public record struct PixelFormat([property: DataMember] string Name);

    public static class PixelFormats
    {
        public static PixelFormat Gray8 { get; } = new PixelFormat(nameof(Gray8));
        public static PixelFormat Gray16 { get; } = new PixelFormat(nameof(Gray16));
        public static PixelFormat Rgb24 { get; } = new PixelFormat(nameof(Rgb24));
    }
}
