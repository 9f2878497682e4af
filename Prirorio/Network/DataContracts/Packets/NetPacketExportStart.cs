/*
 * Command packet that starts an export. It picks the media by location and by volume, recording
 * and scene ids, and limits it to the span from StartTime to EndTime. It also carries flags and a
 * destination path. The devices are grouped by net device type, each group with its own settings
 * object.
 */
using System;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.ExportStart, true, false)]
    public class NetPacketExportStart
    {
        public class DeviceExportInfo
        {
            public int DeviceType;
            public int[] DeviceIds;
            public object Settings;

            public DeviceExportInfo(int deviceType, int[] deviceIds, object settings)
            {
                DeviceType = deviceType;
                DeviceIds = deviceIds;
                Settings = settings;
            }
        }

        public MediaLocation MediaLocation;
        public Guid VolumeId;
        public Guid RecordId;
        public Guid SceneId;
        public ulong StartTime;
        public ulong EndTime;
        public uint Flags;
        public string DestPath;
        public DeviceExportInfo[] Devices;
    }
}
