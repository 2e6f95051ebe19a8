/*
 * Gives byte-level write access to a non-indexed bitmap through a managed copy of its locked pixel
 * buffer. Callers must call Lock before SetPixel and UnLock afterwards. SetPixel changes only the
 * array, and UnLock copies the array back into the bitmap and releases the lock.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ColorPicker
{
	internal class CFastPixel
	{
		private IntPtr _bmpPtr = IntPtr.Zero;
		private BitmapData _bmpData;
		private byte[] _rgbValues = Array.Empty<byte>();
		private readonly bool _isAlpha;
		private readonly int _width;
		private readonly int _height;
		private bool _locked;
		private readonly Bitmap _bitmap;

		public CFastPixel(Bitmap bmp)
		{
			_bitmap = bmp;
			// Indexed formats hold palette indices rather than colour bytes, so the per-channel
			// writes in SetPixel would not apply to them.
			if (bmp.PixelFormat.HasFlag(PixelFormat.Indexed))
				throw new Exception("Can't lock indexed bitmap");
			_isAlpha = bmp.PixelFormat.HasFlag(PixelFormat.Alpha);
			_width = bmp.Width;
			_height = bmp.Height;
		}

		public void Lock()
		{
			if (_locked)
				throw new Exception("Bitmap already locked");
			_bmpData = _bitmap.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.ReadWrite,
			                            _bitmap.PixelFormat);
			// Stride can include padding at the end of each row, so the buffer is Stride times
			// height bytes rather than width times pixel size.
			_rgbValues = new byte[_bmpData.Stride*_height];
			_bmpPtr = _bmpData.Scan0;
			Marshal.Copy(_bmpPtr, _rgbValues, 0, _rgbValues.Length);
			_locked = true;
		}

		public void UnLock()
		{
			if (!_locked)
				throw new Exception("Bitmap not locked");
			Marshal.Copy(_rgbValues, 0, _bmpPtr, _rgbValues.Length);
			if (_bmpData != null)
				_bitmap.UnlockBits(_bmpData);
			_locked = false;
		}

		public void SetPixel(int x, int y, Color c)
		{
			if (!_locked)
				throw new Exception("Bitmap not locked");
			// Byte offset of the pixel; rows are Stride bytes apart, so with a stride of 40 and 32 bits
			// a pixel, x=2, y=1 gives 1*40 + 2*4 = 48.
			int i = y*_bmpData.Stride + x*(Image.GetPixelFormatSize(_bmpData.PixelFormat)/8);
			// Channels sit in memory in blue, green, red order.
			_rgbValues[i] = c.B;
			_rgbValues[i + 1] = c.G;
			_rgbValues[i + 2] = c.R;
			if (_isAlpha)
				_rgbValues[i + 3] = c.A;
		}
	}
}
