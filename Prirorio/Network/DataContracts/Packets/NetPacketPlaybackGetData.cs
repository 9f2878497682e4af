namespace Prirorio.Network.DataContracts.Packets
{
    /// <summary>
    /// Play, speed change and stop of playback streams; Flags tell them apart.
    /// </summary>
    [NetCommand(NetCommand.PlaybackGetData, true, false)]
    public class NetPacketPlaybackGetData
    {
        public class DeviceInfo
        {
            public int DeviceType;
            public uint DeviceId;
            public ulong StartTime;
            public ulong EndTime;
            public ulong StepTime;
            public ulong StreamId;
            public uint Flags;
            public object StreamParameters;
        }

        public DeviceInfo[] Devices;
    }
}
