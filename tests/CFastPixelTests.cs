/*
 * Checks CFastPixel against GDI+ bitmaps. One test writes a distinct colour to every pixel of a
 * 10x3 bitmap between Lock and UnLock, in three pixel formats, and expects GetPixel to read each
 * colour back. The other expects an exception for an indexed format and for calls made in the
 * wrong lock state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using ColorPicker;
using Xunit;

namespace Tests
{
	public class CFastPixelTests
	{
		[Theory]
		[InlineData(PixelFormat.Format24bppRgb)]
		[InlineData(PixelFormat.Format32bppArgb)]
		[InlineData(PixelFormat.Format32bppRgb)]
		public void SetPixelWritesEveryPixelBackOnUnLock(PixelFormat format)
		{
			// Channels stay in range for the whole grid: x=9, y=2 gives (255, 180, 160, 110).
			// Alpha 255 lets one expected value hold for the formats without alpha.
			Color ColorAt(int x, int y) => Color.FromArgb(255, x*20, y*80, 200 - x*10);
			using (Bitmap bitmap = new Bitmap(10, 3, format))
			{
				CFastPixel fastPixel = new CFastPixel(bitmap);
				fastPixel.Lock();
				for (int y = 0; y < 3; y++)
					for (int x = 0; x < 10; x++)
						fastPixel.SetPixel(x, y, ColorAt(x, y));
				fastPixel.UnLock();

				for (int y = 0; y < 3; y++)
					for (int x = 0; x < 10; x++)
						Assert.Equal(ColorAt(x, y).ToArgb(), bitmap.GetPixel(x, y).ToArgb());
			}
		}

		[Fact]
		public void RefusesIndexedBitmapsAndCallsOutOfLockState()
		{
			using (Bitmap indexed = new Bitmap(4, 4, PixelFormat.Format8bppIndexed))
				Assert.Throws<Exception>(() => new CFastPixel(indexed));

			using (Bitmap bitmap = new Bitmap(4, 4, PixelFormat.Format32bppArgb))
			{
				CFastPixel fastPixel = new CFastPixel(bitmap);
				Assert.Throws<Exception>(() => fastPixel.SetPixel(0, 0, Color.Red));
				Assert.Throws<Exception>(() => fastPixel.UnLock());
				fastPixel.Lock();
				Assert.Throws<Exception>(() => fastPixel.Lock());
			}
		}
	}
}
