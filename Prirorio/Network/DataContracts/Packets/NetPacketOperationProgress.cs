/*
 * Notification body with operation progress and the status of two storage locations.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    public class NetPacketOperationProgress
    {
        public float OperationProgress;
        public NetStorageStatus StorageStatus1;
        public NetStorageStatus StorageStatus2;
    }
}
