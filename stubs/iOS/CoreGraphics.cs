// Stand-in for iOS CoreGraphics and CoreAnimation: geometry values and layer styling (not drawn on the text device).
using System.Runtime.InteropServices;

namespace CoreGraphics
{
	public struct CGSize(NFloat width, NFloat height)
	{
		public NFloat Width { get; set; } = width;
		public NFloat Height { get; set; } = height;
	}

	public struct CGRect(NFloat x, NFloat y, NFloat width, NFloat height)
	{
		public NFloat X { get; set; } = x;
		public NFloat Y { get; set; } = y;
		public NFloat Width { get; set; } = width;
		public NFloat Height { get; set; } = height;
		public CGSize Size => new(Width, Height);
	}

	public sealed class CGColor
	{
		/// <summary>
		/// Holds whole-number channels; CoreGraphics stores a color's components as floating-point
		/// values.
		/// </summary>
		internal CGColor(int red, int green, int blue) => (Red, Green, Blue) = (red, green, blue);
		public int Red { get; }
		public int Green { get; }
		public int Blue { get; }
	}
}

namespace CoreAnimation
{
	public class CALayer
	{
		public CoreGraphics.CGColor? BorderColor { get; set; }
		public NFloat BorderWidth { get; set; }
		public NFloat CornerRadius { get; set; }
	}
}
