/*
 * Field-less command packet; the attribute alone carries the command.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.StatusRequest, true, false)]
    public class NetPacketStatusRequest
    {
    }
}
