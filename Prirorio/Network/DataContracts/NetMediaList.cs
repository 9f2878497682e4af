using Prirorio.Network.DataContracts.Packets;

namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// The recordings on one storage with its status; ResponseMedialist carries an array of these.
    /// </summary>
    public class NetMediaList
    {
        public MediaListItem[] Items;
        public NetStorageStatus StorageStatus;
    }
}
