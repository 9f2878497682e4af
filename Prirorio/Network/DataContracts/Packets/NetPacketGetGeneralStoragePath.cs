/*
 * Field-less command packet whose reply carries the general storage path.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.GetGeneralStoragePath, true, false)]
    public class NetPacketGetGeneralStoragePath
    {
    }
}
