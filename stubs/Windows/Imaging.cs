// Stand-in for WinRT's Windows.Graphics.Imaging, which Windows itself gives: images decoded and
// encoded with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
	public enum BitmapPixelFormat
	{
		Bgra8 = 87,
	}

	/// <summary>
	/// Quarter turns, in the order of System.Drawing's RotateFlipType.
	/// </summary>
	public enum BitmapRotation
	{
		None = 0,
		Clockwise90Degrees = 1,
		Clockwise180Degrees = 2,
		Clockwise270Degrees = 3,
	}

	public class BitmapDecoder
	{
		readonly Image image;

		BitmapDecoder(Image image)
		{
			this.image = image;
		}

		public static AsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
		{
			// This stub accepts only an InMemoryRandomAccessStream, and any other stream makes the
			// operation end in Error, while WinRT decodes from any IRandomAccessStream.
			return new AsyncOperation<BitmapDecoder>(() => new BitmapDecoder(Image.FromStream(((InMemoryRandomAccessStream)stream).Stream)));
		}

		public uint FrameCount { get { return (uint)image.GetFrameCount(FrameDimension.Page); } }

		public AsyncOperation<BitmapFrame> GetFrameAsync(uint frameIndex)
		{
			return new AsyncOperation<BitmapFrame>(() => new BitmapFrame(image, (int)frameIndex));
		}
	}

	public class BitmapFrame
	{
		readonly Image image;
		readonly int index;

		internal BitmapFrame(Image image, int index)
		{
			this.image = image;
			this.index = index;
		}

		/// <summary>
		/// A 32-bit copy of the frame, with its resolution.
		/// </summary>
		public AsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync()
		{
			return new AsyncOperation<SoftwareBitmap>(() =>
			{
				image.SelectActiveFrame(FrameDimension.Page, index);
				var bitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, image.Width, image.Height);
				bitmap.DpiX = image.HorizontalResolution;
				bitmap.DpiY = image.VerticalResolution;
				bitmap.Draw(image);
				return bitmap;
			});
		}
	}

	public class SoftwareBitmap : IDisposable
	{
		internal readonly Bitmap Bitmap;

		public SoftwareBitmap(BitmapPixelFormat format, int width, int height)
		{
			BitmapPixelFormat = format;
			Bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
		}

		public BitmapPixelFormat BitmapPixelFormat { get; private set; }
		public int PixelWidth { get { return Bitmap.Width; } }
		public int PixelHeight { get { return Bitmap.Height; } }
		public double DpiX { get; set; }
		public double DpiY { get; set; }

		internal void Draw(Image image)
		{
			using (var g = System.Drawing.Graphics.FromImage(Bitmap))
				g.DrawImage(image, 0, 0, Bitmap.Width, Bitmap.Height);
		}

		public void CopyTo(SoftwareBitmap bitmap)
		{
			// This stub scales the source onto the target, whereas WinRT's CopyTo requires both
			// bitmaps to share size and pixel format.
			bitmap.Draw(Bitmap);
		}

		public void Dispose()
		{
			Bitmap.Dispose();
		}
	}

	public class BitmapTransform
	{
		public BitmapRotation Rotation { get; set; }
	}

	/// <summary>
	/// Writes one bitmap, turned by BitmapTransform.Rotation, in the format the id names.
	/// </summary>
	public class BitmapEncoder
	{
		readonly Guid encoderId;
		readonly InMemoryRandomAccessStream stream;
		SoftwareBitmap bitmap;

		BitmapEncoder(Guid encoderId, IRandomAccessStream stream)
		{
			this.encoderId = encoderId;
			this.stream = (InMemoryRandomAccessStream)stream;
		}

		public static Guid TiffEncoderId { get { return ImageFormat.Tiff.Guid; } }

		public static AsyncOperation<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream)
		{
			return new AsyncOperation<BitmapEncoder>(() => new BitmapEncoder(encoderId, stream));
		}

		public BitmapTransform BitmapTransform { get; } = new BitmapTransform();
		/// <summary>
		/// This stub stores the flag but never reads it, so no thumbnail is written, unlike WinRT
		/// when the flag is true.
		/// </summary>
		public bool IsThumbnailGenerated { get; set; }

		public void SetSoftwareBitmap(SoftwareBitmap bitmap)
		{
			this.bitmap = bitmap;
		}

		public AsyncOperation<bool> FlushAsync()
		{
			return new AsyncOperation<bool>(() =>
			{
				using (var page = (Bitmap)bitmap.Bitmap.Clone())
				{
					page.SetResolution((float)bitmap.DpiX, (float)bitmap.DpiY);
					page.RotateFlip((RotateFlipType)BitmapTransform.Rotation);
					page.Save(stream.Stream, new ImageFormat(encoderId));
				}
				return true;
			});
		}
	}
}
