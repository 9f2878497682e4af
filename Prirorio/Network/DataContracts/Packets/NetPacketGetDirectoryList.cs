/*
 * Command packet asking for a listing of the given path.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.GetDirectoryList, true, false)]
    public class NetPacketGetDirectoryList
    {
        public string Path;
    }
}
