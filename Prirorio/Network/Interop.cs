using System;

namespace Prirorio.Network
{
    /// <summary>
    /// Memory copy and fill in managed code, so they run wherever the program runs.
    /// </summary>
    static class Interop
    {
        public static unsafe void memcpy(IntPtr dst, IntPtr src, int count)
        {
            Buffer.MemoryCopy((void*)src, (void*)dst, count, count);
        }

        public static unsafe void MemSet(IntPtr dst, int value, int count)
        {
            var p = (byte*)dst;
            for (var i = 0; i < count; i++)
                p[i] = (byte)value;
        }
    }
}
