/*
 * Command packet asking for the saved settings names of one device type.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.LoadSettingsList, true, false)]
    public class NetPacketLoadSettingsList
    {
        public int DeviceType;
    }
}
