/*
 * Command packet storing note text on the media item picked by location and the three ids.
 */
using System;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.SetNotes, true, false)]
    public class NetPacketSetNotes
    {
        public MediaLocation MediaLocation;
        public Guid VolumeGuid;
        public Guid RecordGuid;
        public Guid SceneGuid;
        public string Notes;
    }
}
