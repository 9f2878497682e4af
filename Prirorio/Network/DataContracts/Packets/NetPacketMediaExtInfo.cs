/*
 * Command packet picking one media item, by location and the three ids, for extended info.
 */
using System;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.MediaExtInfo, true, false)]
    public class NetPacketMediaExtInfo
    {
        public MediaLocation Location;
        public Guid VolumeGuid;
        public Guid RecordGuid;
        public Guid SceneGuid;
    }
}
