/*
 * Field-less command packet; its attribute alone identifies the log request.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.LogGet, true, false)]
    public class NetPacketLogGet
    {
    }
}
