/*
 * Command packet that starts processing a span of one scene, picked by location and three ids. It
 * also carries flags, a path and an untyped parameters object.
 */
using System;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.ProcessingStart, true, false)]
    public class NetPacketProcessingStart
    {
        public MediaLocation MediaLocation;
        public Guid VolumeId;
        public Guid RecordId;
        public Guid SceneId;
        public ulong StartTime;
        public ulong EndTime;
        public int Flags;
        public string Path;
        public object Parameters;
    }
}
