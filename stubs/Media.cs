// Stand-in for WPF's brush types (System.Windows.Media), which NinjaTrader's colour settings use and which
// need Windows: a solid brush and its colour, nothing more.
namespace System.Windows.Media
{
    public abstract class Brush
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromRgb(byte r, byte g, byte b) { return new Color { A = 0xFF, R = r, G = g, B = b }; }
    }
}
