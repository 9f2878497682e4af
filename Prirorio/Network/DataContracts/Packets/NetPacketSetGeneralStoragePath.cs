/*
 * Command packet setting the general storage path on the cluster.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.SetGeneralStoragePath, true, false)]
    public class NetPacketSetGeneralStoragePath
    {
        public string Path;
    }
}
