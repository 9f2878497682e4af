/*
 * Command packet naming where to enumerate media, by location and by volume, recording and scene
 * ids.
 */
using System;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.MediaEnum, true, false)]
    public class NetPacketMediaEnum
    {
        public MediaLocation Location;
        public Guid VolumeId;
        public Guid RecordId;
        public Guid SceneId;
    }
}
