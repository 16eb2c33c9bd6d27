/*
 * Small helpers for label fields: turning a LabelContent into its "<Name>" token, which is empty
 * for the zero value, and mapping a LabelPosition to a horizontal text alignment.
 */
using System.Linq;
using OblaRo.Data;
using OblaRo.Drawing;
using TextAlign = OblaRo.Graphics.Text.TextAlign;

namespace OblaRo.Models
{
	public static class LabelFieldExtensions
	{
		public static string EncloseInBrackets(this LabelContent c)
		{
			return ( c != 0 ) ? string.Concat( "<", c.ToString(), ">" ) : string.Empty;
		}

		public static TextAlign ToTextAlign(this LabelPosition c)
		{
			switch (c)
			{
				case LabelPosition.TopCenter:
				case LabelPosition.BottomCenter:
					return TextAlign.Center;
				case LabelPosition.TopRight:
				case LabelPosition.BottomRight:
					return TextAlign.Right;
				case LabelPosition.TopLeft:
				// Left positions and any unlisted value fall back to left alignment.
				default:
					return TextAlign.Left;
			}
		}
	}
}
