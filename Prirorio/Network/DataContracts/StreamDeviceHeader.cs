using System.Runtime.InteropServices;

namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// First part of a video frame's extra header; a VideoStreamFrameHeader follows it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StreamDeviceHeader
    {
        public int DeviceType;
        public uint DeviceId;
        public ulong StreamId;
    }
}
