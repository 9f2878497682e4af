/*
 * Reply body holding the general storage path; ManagerConnection parses it as JSON.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    public class NetPacketResponseGeneralStoragePath
    {
        public string Path;
    }
}
