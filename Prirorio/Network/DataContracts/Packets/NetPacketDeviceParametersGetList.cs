/*
 * Command packet asking for the parameter list of one net device type.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.DeviceParametersGetList, true, false)]
    public class NetPacketDeviceParametersGetList
    {
        public int DeviceType;
    }
}
