/*
 * A field-less command packet; the reply carries the configuration list.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.GetConfigList, true, false)]
    public class NetPacketGetConfigList
    {
    }
}
