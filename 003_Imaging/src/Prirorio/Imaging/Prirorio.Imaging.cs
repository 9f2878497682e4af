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
	}

	public class JpegDecompressor : IDisposable
	{
		unsafe void* _decompressor;

		public unsafe JpegDecompressor() : base()
		{
			// The returned handle belongs to this object until Dispose releases it.
			_decompressor = NativeMethods.tjInitDecompress();
		}

		private unsafe void DestroyDecompressor()
		{
			NativeMethods.tjDestroy(_decompressor);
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
