/*
 * Command packet picking one media item by location and by volume, recording and scene ids.
 */
using System;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.MoveStart, true, false)]
    public class NetPacketMoveStart
    {
        public MediaLocation MediaLocation;
        public Guid VolumeId;
        public Guid RecordId;
        public Guid SceneId;
    }
}
