/*
 * A command packet without fields, identified only by its attribute.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.PreviewStop, true, false)]
    public class NetPacketPreviewStop
    {
    }
}
