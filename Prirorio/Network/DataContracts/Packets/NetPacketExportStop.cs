/*
 * Command packet with no fields; sending it is the whole message.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.ExportStop, true, false)]
    public class NetPacketExportStop
    {
    }
}
