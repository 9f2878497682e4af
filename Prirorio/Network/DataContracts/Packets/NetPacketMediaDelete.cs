/*
 * Command packet naming one media item by location and by volume, recording and scene ids.
 */
using System;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.MediaDelete, true, true)]
    public class NetPacketMediaDelete
    {
        public MediaLocation Location;
        public Guid VolumeGuid;
        public Guid RecordGuid;
        public Guid SceneGuid;
    }
}
