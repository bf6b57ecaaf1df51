using System;
using System.Globalization;

namespace VikingLib.UI.Hub.Core
{
	/// <summary>
	/// Unity-free RGBA colour, 0-255 per channel. The renderer converts it to a Unity Color.
	/// </summary>
	public readonly struct HubColor
	{
		public byte R { get; }
		public byte G { get; }
		public byte B { get; }
		public byte A { get; }

		public HubColor(byte r, byte g, byte b, byte a = 255)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}

		/// <summary>
		/// Parses "#RRGGBB" (opaque) or "#RRGGBBAA"; the leading '#' is optional.
		/// </summary>
		public static HubColor FromHex(string hex)
		{
			var s = hex.TrimStart('#');
			if (s.Length != 6 && s.Length != 8) throw new FormatException($"Bad hex colour '{hex}'.");
			byte Part(int i) => byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			return new HubColor(Part(0), Part(1), Part(2), s.Length == 8 ? Part(3) : (byte)255);
		}

		/// <summary>Same colour with the given alpha.</summary>
		public HubColor WithAlpha(byte alpha) => new HubColor(R, G, B, alpha);
	}
}
