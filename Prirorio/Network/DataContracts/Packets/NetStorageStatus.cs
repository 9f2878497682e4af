/*
 * Wire form of one storage location's free space and recording time left.
 */
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    public class NetStorageStatus
    {
        public float FreeSpace;
        public MediaLocation Location;
        public float RecordingTimeLeft;
    }
}
