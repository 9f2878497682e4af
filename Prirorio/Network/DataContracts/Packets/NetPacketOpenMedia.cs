/*
 * Command packet naming the media item to open by location and by volume, recording and scene ids.
 */
using System;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.OpenMedia, true, true)]
    public class NetPacketOpenMedia
    {
        public MediaLocation MediaLocation;
        public Guid VolumeId;
        public Guid RecordId;
        public Guid SceneId;
    }
}
