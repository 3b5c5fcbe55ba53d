/*
 * Builds theme colors by blending pairs of current system colors and converts between RGB and an
 * HSL scale where hue, saturation and lightness each run from 0 to 240. ColorGroup bundles five
 * such colors; ColorUtil supplies the blends, the conversions and COLORREF-style packing with red
 * in the low byte. Every color property recomputes from SystemColors on each read, so it follows
 * system theme changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace calrora
{
	public class Colors
	{

		public Colors()
		{
		}



		/// <summary>
		/// Holds five colors that are fixed at construction and exposed read-only.
		/// </summary>
		public class ColorGroup
		{
			private System.Drawing.Color bgcolor, stripecolor, selectioncolor, bordercolor, darkselectioncolor;

			public ColorGroup(System.Drawing.Color bgcolor, System.Drawing.Color stripecolor, System.Drawing.Color selectioncolor, System.Drawing.Color bordercolor, System.Drawing.Color darkselectioncolor)
			{
				this.bgcolor = bgcolor;
				this.stripecolor = stripecolor;
				this.selectioncolor = selectioncolor;
				this.bordercolor = bordercolor;
				this.darkselectioncolor = darkselectioncolor;
			}

			public System.Drawing.Color bgColor
			{
				get
				{
					return this.bgcolor;
				}
			}

			public System.Drawing.Color stripeColor
			{
				get
				{
					return this.stripecolor;
				}
			}

			public System.Drawing.Color selectionColor
			{
				get
				{
					return this.selectioncolor;
				}
			}

			public System.Drawing.Color borderColor
			{
				get
				{
					return this.bordercolor;
				}
			}

			public System.Drawing.Color darkSelectionColor
			{
				get
				{
					return this.darkselectioncolor;
				}
			}

			/// <summary>
			/// Reads the system colors at call time; later theme changes need a new call.
			/// </summary>
			public static Colors.ColorGroup GetColorGroup()
			{
				System.Drawing.Color vSNetBackgroundColor = Colors.ColorUtil.VSNetBackgroundColor;
				System.Drawing.Color vSNetSelectionColor = Colors.ColorUtil.VSNetSelectionColor;
				System.Drawing.Color vSNetStripeColor = Colors.ColorUtil.VSNetStripeColor;
				System.Drawing.Color highlight = System.Drawing.SystemColors.Highlight;
				// Forces the highlight to full opacity.
				highlight = System.Drawing.Color.FromArgb(255, highlight);
				System.Drawing.Color vSNetPressedColor = Colors.ColorUtil.VSNetPressedColor;
				return new Colors.ColorGroup(vSNetBackgroundColor, vSNetStripeColor, vSNetSelectionColor, highlight, vSNetPressedColor);
			}
		}


		public class ColorUtil
		{
			private ColorUtil()
			{

			}


			/// <summary>
			/// Takes h, s and l on a 0–240 scale and writes r, g and b on a 0–255 scale. For
			/// example h=0, s=240, l=120 gives s=1 and l=0.5, so m2=1 and m1=0. That yields r=1 at
			/// hue 120, g=0 at hue 0, and b=0 at hue -120 wrapped to 240, which is pure red (255,
			/// 0, 0).
			/// </summary>
			public static void HSLToRGB(float h, float s, float l, ref float r, ref float g, ref float b)
			{
				h = h / 240f * 360f;
				s = s / 240f;
				l = l / 240f;
				r = r / 255f;
				g = g / 255f;
				b = b / 255f;
				float m1;
				float m2;
				if (l <= 0.5f)
				{
					m2 = l * (1f + s);
				}
				else
				{
					m2 = l + s - (l * s);
				}
				m1 = 2f * l - m2;
				// Zero saturation is gray: all three channels equal the lightness.
				if (s == 0f)
				{
					r = g = b = l;
				}
				else
				{
					r = Colors.ColorUtil.getRGBValue(m1, m2, h + 120f);
					g = Colors.ColorUtil.getRGBValue(m1, m2, h);
					b = Colors.ColorUtil.getRGBValue(m1, m2, h - 120f);
				}
				r *= 255f;
				g *= 255f;
				b *= 255f;
			}


			/// <summary>
			/// One wrap step is enough because callers pass hue between -120 and 480. The result
			/// then ramps up from n1 to n2 over 0–60, holds n2 until 180, ramps down until 240 and
			/// stays n1 from 240 on.
			/// </summary>
			private static float getRGBValue(float n1, float n2, float hue)
			{
				if (hue > 360f)
				{
					hue -= 360f;
				}
				else
				{
					if (hue < 0f)
					{
						hue += 360f;
					}
				}
				if (hue < 60f)
				{
					return n1 + ((n2 - n1) * hue / 60f);
				}
				if (hue < 180f)
				{
					return n2;
				}
				if (hue < 240f)
				{
					return n1 + ((n2 - n1) * (240f - hue) / 60f);
				}
				return n1;
			}


			/// <summary>
			/// Returns h, s and l on the 0–240 scale. (255, 0, 0) gives l=0.5, delta=1 and
			/// s=1/(2-1)=1, scaled to l=120, s=240, h=0. Any gray gives s=0, and its preset h of
			/// 240 degrees becomes 160 on this scale.
			/// </summary>
			public static void RGBToHSL(int r, int g, int b, ref float h, ref float s, ref float l)
			{
				float red = r / 255f;
				float green = g / 255f;
				float blue = b / 255f;
				float max = System.Math.Max(red, System.Math.Max(green, blue));
				float min = System.Math.Min(red, System.Math.Min(green, blue));
				l = (max + min) / 2f;
				if (max == min)
				{
					s = 0f;
					h = 240f;
				}
				else
				{
					float delta = max - min;
					if (l < 0.5f)
					{
						s = delta / (max + min);
					}
					else
					{
						s = delta / (2f - (max + min));
					}
					if (red == max)
					{
						h = (green - blue) / delta;
					}
					else
					{
						if (green == max)
						{
							h = 2f + (blue - red) / delta;
						}
						else
						{
							if (blue == max)
							{
								h = 4f + (red - green) / delta;
							}
						}
					}
					// Converts the sector value to degrees; when red is the maximum and blue
					// exceeds green the result is negative and is wrapped into 0–360.
					h *= 60f;
					if (h < 0f)
					{
						h += 360f;
					}
				}
				l *= 240f;
				s *= 240f;
				h = h / 360f * 240f;
			}




			public static System.Drawing.Color VSNetBackgroundColor
			{
				get
				{
					// Alpha 220 weights Window at 220/255 against Control.
					return Colors.ColorUtil.CalculateColor(System.Drawing.SystemColors.Window, System.Drawing.SystemColors.Control, 220);
				}
			}

			public static System.Drawing.Color VSNetSelectionColor
			{
				get
				{
					return Colors.ColorUtil.CalculateColor(System.Drawing.SystemColors.Highlight, System.Drawing.SystemColors.Window, 70);
				}
			}

			public static System.Drawing.Color VSNetDarker
			{
				get
				{
					return Colors.ColorUtil.CalculateColor(System.Drawing.SystemColors.ControlDark, System.Drawing.Color.Black, 80);
				}
			}

			public static System.Drawing.Color VSNetStripeColor
			{
				get
				{
					// Blends Control with the already blended background, so it depends on
					// VSNetBackgroundColor.
					return Colors.ColorUtil.CalculateColor(System.Drawing.SystemColors.Control, Colors.ColorUtil.VSNetBackgroundColor, 195);
				}
			}

			public static System.Drawing.Color VSNetPressedColor
			{
				get
				{
					// Blends Highlight with VSNetSelectionColor, which itself is already partly
					// Highlight.
					return Colors.ColorUtil.CalculateColor(System.Drawing.SystemColors.Highlight, Colors.ColorUtil.VSNetSelectionColor, 70);
				}
			}

			public static System.Drawing.Color VSNetToggleColor
			{
				get
				{
					return Colors.ColorUtil.CalculateColor(System.Drawing.SystemColors.Highlight, System.Drawing.SystemColors.Window, 30);
				}
			}

			/// <summary>
			/// Mixes each channel as front·alpha/255 + back·(255−alpha)/255, so alpha runs from 0
			/// to 255 with 255 giving pure front. Front white, back black and alpha 220 give
			/// 255·220/255 = 220 per channel. The casts truncate, and the result is always opaque.
			/// </summary>
			public static System.Drawing.Color CalculateColor(System.Drawing.Color front, System.Drawing.Color back, int alpha)
			{
				System.Drawing.Color color = System.Drawing.Color.FromArgb(255, front);
				System.Drawing.Color color2 = System.Drawing.Color.FromArgb(255, back);
				float frontRed = color.R;
				float frontGreen = color.G;
				float frontBlue = color.B;
				float backRed = color2.R;
				float backGreen = color2.G;
				float backBlue = color2.B;
				float value = frontRed * alpha / 255f + backRed * ((255 - alpha) / 255f);
				byte r = (byte)value;
				float value2 = frontGreen * alpha / 255f + backGreen * ((255 - alpha) / 255f);
				byte g = (byte)value2;
				float value3 = frontBlue * alpha / 255f + backBlue * ((255 - alpha) / 255f);
				byte b = (byte)value3;
				return System.Drawing.Color.FromArgb(255, r, g, b);
			}

			public static uint GetCOLORREF(System.Drawing.Color color)
			{
				// Packs red into bits 0–7, green into 8–15 and blue into 16–23; color (1, 2, 3)
				// gives 0x030201.
				return Colors.ColorUtil.RGB(color.R, color.G, color.B);
			}

			public static byte GetRValue(uint color)
			{
				return (byte)color;
			}

			public static byte GetGValue(uint color)
			{
				// The ushort cast keeps the low 16 bits, and the shift leaves the green byte.
				return (byte)((ushort)color >> 8);
			}

			public static byte GetBValue(uint color)
			{
				// The shift moves blue to the bottom, and the byte cast drops anything above it.
				return (byte)(color >> 16);
			}

			public static uint RGB(int r, int g, int b)
			{
				// Each byte cast keeps only the low eight bits, so r=256 packs as 0.
				return (uint)((byte)r | (byte)g << 8 | (byte)b << 16);
			}
		}
	}
}
