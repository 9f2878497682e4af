/*
 * A command packet with no fields; its attribute picks the command.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.Quit, true, false)]
    public class NetPacketQuit
    {
    }
}
