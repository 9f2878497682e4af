/*
 * Burst settings: how many frames to take, plus a reserved field.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    public struct PhotoBurst
    {
        public uint FrameCount;
        public uint Reserved;
    }
}
