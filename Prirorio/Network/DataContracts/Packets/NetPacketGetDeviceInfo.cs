/*
 * Field-less command packet; the attribute supplies its command number.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.GetDeviceInfo, true, false)]
    public class NetPacketGetDeviceInfo
    {
    }
}
