// Stand-in for the recording cluster: makes the image its cameras send, with turbojpeg.
using System;
using System.Runtime.InteropServices;

namespace Prirorio.ClusterStandIn
{
    /// <summary>
    /// Makes one JPEG of a 64 × 48 gradient, red rising across and green rising down over a fixed
    /// blue, compressed by turbojpeg at quality 85 and copied out before the native buffer is
    /// freed.
    /// </summary>
    static class Jpeg
    {
        public const int Width = 64, Height = 48;

        [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr tjInitCompress();

        [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int tjCompress2(IntPtr handle, byte[] srcBuf, int width, int pitch, int height, int pixelFormat,
            ref IntPtr jpegBuf, ref UIntPtr jpegSize, int jpegSubsamp, int jpegQual, int flags);

        [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void tjFree(IntPtr buffer);

        [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int tjDestroy(IntPtr handle);

        /// <summary>
        /// A Width × Height colour gradient, RGB (TJPF_RGB = 0) in 4:2:0 (TJSAMP_420 = 2).
        /// </summary>
        public static byte[] Gradient()
        {
            var pixels = new byte[Width * Height * 3];
            for (var i = 0; i < Width * Height; i++)
            {
                pixels[i * 3] = (byte)(255 * (i % Width) / Width);
                pixels[i * 3 + 1] = (byte)(255 * (i / Width) / Height);
                pixels[i * 3 + 2] = 128;
            }

            var handle = tjInitCompress();
            var buffer = IntPtr.Zero;
            var size = UIntPtr.Zero;
            try
            {
                if (tjCompress2(handle, pixels, Width, 0, Height, 0, ref buffer, ref size, 2, 85, 0) != 0)
                    throw new InvalidOperationException("JPEG compression failed");
                var jpeg = new byte[(int)size];
                Marshal.Copy(buffer, jpeg, 0, jpeg.Length);
                return jpeg;
            }
            finally
            {
                tjFree(buffer);
                tjDestroy(handle);
            }
        }
    }
}
