/*
 * Command packet that assigns names and positions to DeviceCount devices. Each entry pairs a
 * device id and net device type with a name and a DevicePosition.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.SetDeviceInfo, true, false)]
    public class NetPacketSetDeviceInfo
    {
        public class CaptureDeviceInfoDesc
        {
            public int DeviceId;
            public int DeviceType;
            public string Name;
            public DevicePosition Position;
        }

        public CaptureDeviceInfoDesc[] DeviceInfos;
        public int DeviceCount;
    }
}
