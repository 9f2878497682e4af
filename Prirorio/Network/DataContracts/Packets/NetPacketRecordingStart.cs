/*
 * Command packet that starts recording under the given volume, recording and scene ids, with a
 * name for each.
 */
using System;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.RecordingStart, true, false)]
    public class NetPacketRecordingStart
    {
        public Guid VolumeId;
        public Guid RecordingId;
        public Guid SceneId;
        public string VolumeName;
        public string RecordingName;
        public string SceneName;
    }
}
