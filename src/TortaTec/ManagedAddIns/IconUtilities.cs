using System.Drawing;

namespace TortaTec.ManagedAddIns
{
	public class IconUtilities
	{
		/// <summary>
		/// The icon of the given file, as an image.
		/// </summary>
		public static Image GetImage(string file)
		{
			using (Icon icon = Icon.ExtractAssociatedIcon(file))
				return icon.ToBitmap();
		}
	}
}
