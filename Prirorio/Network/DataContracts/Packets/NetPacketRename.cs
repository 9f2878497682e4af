/*
 * Command packet that gives a new name to the media item picked by location and the three ids.
 */
using System;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.Rename, true, false)]
    public class NetPacketRename
    {
        public MediaLocation MediaLocation;
        public Guid VolumeGuid;
        public Guid RecordGuid;
        public Guid SceneGuid;
        public string NewName;
    }
}
