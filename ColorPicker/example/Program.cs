using System.Drawing;
using System.Drawing.Imaging;

namespace ColorPicker.Example
{
	/// <summary>
	/// Fills a 250x200 bitmap with a gradient through CFastPixel and saves it as PNG to the path
	/// given as the first argument.
	/// </summary>
	internal class Program
	{
		static void Main(string[] args)
		{
			using (Bitmap bitmap = new Bitmap(250, 200, PixelFormat.Format24bppRgb))
			{
				CFastPixel fastPixel = new CFastPixel(bitmap);
				fastPixel.Lock();
				for (int y = 0; y < bitmap.Height; y++)
					for (int x = 0; x < bitmap.Width; x++)
						fastPixel.SetPixel(x, y, Color.FromArgb(x*255/(bitmap.Width - 1), y*255/(bitmap.Height - 1), 128));
				fastPixel.UnLock();
				bitmap.Save(args[0], ImageFormat.Png);
			}
		}
	}
}
