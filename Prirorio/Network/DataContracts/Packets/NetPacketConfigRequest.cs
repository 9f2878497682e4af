/*
 * A command packet without fields; the attribute carries the command number.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.ConfigRequest, true, false)]
    public class NetPacketConfigRequest
    {
    }
}
