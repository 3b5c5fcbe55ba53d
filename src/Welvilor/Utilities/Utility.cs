using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welvilor.Utilities
{
	public class Utility
	{
		/// <summary>
		/// The empty date, given to DateTime members that are left blank.
		/// </summary>
		public static readonly DateTime NullDate = DateTime.MinValue;

		/// <summary>
		/// The width in pixels of the text drawn in the control's font.
		/// </summary>
		public static int GetTextWidth(string text, Control ctl)
		{
			return TextRenderer.MeasureText(text, ctl.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
		}
	}
}
