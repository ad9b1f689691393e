using System;

namespace TELRERIX.LFrom
{
	/// <summary>
	/// Colours of an LForm sheet are given by their number in Excel's standard 56-colour palette.
	/// </summary>
	public class ColorHelper
	{
		// Entry i holds the colour numbered i+1, as Excel's ColorIndex numbers them.
		private static readonly string[] Palette=new string[]
		{
			"#000000", "#FFFFFF", "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#FF00FF", "#00FFFF",
			"#800000", "#008000", "#000080", "#808000", "#800080", "#008080", "#C0C0C0", "#808080",
			"#9999FF", "#993366", "#FFFFCC", "#CCFFFF", "#660066", "#FF8080", "#0066CC", "#CCCCFF",
			"#000080", "#FF00FF", "#FFFF00", "#00FFFF", "#800080", "#800000", "#008080", "#0000FF",
			"#00CCFF", "#CCFFFF", "#CCFFCC", "#FFFF99", "#99CCFF", "#FF99CC", "#CC99FF", "#FFCC99",
			"#3366FF", "#33CCCC", "#99CC00", "#FFCC00", "#FF9900", "#FF6600", "#666699", "#969696",
			"#003366", "#339966", "#003300", "#333300", "#993300", "#993366", "#333399", "#333333"
		};

		/// <summary>
		/// Gives the number of a "#RRGGBB" colour, hex digits in either case. A colour that is in
		/// the palette more than once gets its first number, and one that is not in it gets -1.
		/// </summary>
		public static int GetColorIndex(string color)
		{
			for (int i=0;i<Palette.Length;i++)
			{
				if (string.Compare(Palette[i],color,true)==0)
				{
					return i+1;
				}
			}
			return -1;
		}
	}
}
