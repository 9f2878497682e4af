using System.Runtime.InteropServices;

namespace Prirorio.Network.DataContracts.Packets
{
    /// <summary>
    /// Sequential layout with Pack = 1 keeps the fields contiguous with no padding, so the wire
    /// size is 20 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Triggered
    {
        public uint Enabled;
        public float TotalTime;
        public float PostRollTime;
        public uint MotionDetection;
        public float MotionDetectionSensitivity;
    }
}
