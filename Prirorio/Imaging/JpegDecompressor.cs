using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Prirorio.Imaging
{
	internal static class NativeMethods
	{
		[DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern unsafe void* tjInitDecompress();

		[DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern unsafe int tjDestroy(void* handle);

		[DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern unsafe int tjDecompressHeader3(void* handle, IntPtr jpegBuf, UIntPtr jpegSize,
			out int width, out int height, out int jpegSubsamp, out int jpegColorspace);

		[DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern unsafe int tjDecompress2(void* handle, IntPtr jpegBuf, UIntPtr jpegSize, IntPtr dstBuf,
			int width, int pitch, int height, int pixelFormat, int flags);

		/// <summary>TJPF_BGRA: 4 bytes a pixel, blue first.</summary>
		internal const int PixelFormatBgra = 8;
	}

	public class JpegDecompressor : IDisposable
	{
		unsafe void* _decompressor;

		public unsafe JpegDecompressor()
		{
			// The returned handle belongs to this object until Dispose releases it.
			_decompressor = NativeMethods.tjInitDecompress();
		}

		/// <summary>
		/// Decodes the whole JPEG in <paramref name="src"/> into 32-bit BGRA at <paramref name="dst"/>
		/// (stride = width × 4). Returns 0 on success, the size needed when <paramref name="dstSize"/>
		/// is too small, and a negative value when the bytes are not a JPEG that can be decoded.
		/// </summary>
		public unsafe int Decompress(IntPtr src, int srcSize, IntPtr dst, int dstSize)
		{
			if (NativeMethods.tjDecompressHeader3(_decompressor, src, (UIntPtr)(uint)srcSize,
				out var width, out var height, out _, out _) != 0)
				return -1;

			var needed = (long)width * height * 4;
			if (needed > dstSize)
				return (int)Math.Min(needed, int.MaxValue);

			return NativeMethods.tjDecompress2(_decompressor, src, (UIntPtr)(uint)srcSize, dst,
				width, width * 4, height, NativeMethods.PixelFormatBgra, 0) == 0 ? 0 : -1;
		}

		private unsafe void DestroyDecompressor()
		{
			NativeMethods.tjDestroy(_decompressor);
		}

		// A decompressor that is never disposed still releases its native handle.
		~JpegDecompressor()
		{
			DestroyDecompressor();
		}

		protected virtual unsafe void Dispose(bool disposing)
		{
			// Release happens only on the disposing path.
			if (disposing)
			{
				// Clearing the field after tjDestroy means a second Dispose call skips the native
				// release.
				if (_decompressor != null)
				{
					NativeMethods.tjDestroy(_decompressor);
					_decompressor = null;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Prevent this object from being finalized again.
			GC.SuppressFinalize(this);
		}
	}
}
