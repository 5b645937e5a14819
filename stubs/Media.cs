// Stand-in for WPF's System.Windows.Media.Color and Colors (PresentationCore), whose assemblies
// exist only on Windows. Holds the four ARGB channels; only the members this library calls.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public static class Colors
    {
        public static Color Magenta { get { return Color.FromArgb(255, 255, 0, 255); } }
        public static Color DeepPink { get { return Color.FromArgb(255, 255, 20, 147); } }
    }
}
