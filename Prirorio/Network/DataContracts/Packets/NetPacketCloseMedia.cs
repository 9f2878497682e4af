/*
 * A field-less command packet whose attribute picks the command to send.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.CloseMedia, true, false)]
    public class NetPacketCloseMedia
    {
    }
}
