/*
 * Field-less command packet; its attribute carries the command number.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.PreviewStart, true, false)]
    public class NetPacketPreviewStart
    {
    }
}
