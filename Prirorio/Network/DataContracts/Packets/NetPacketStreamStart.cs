/*
 * Command packet starting stream StreamId, with flags and parameters, on one device of a net
 * device type.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.StreamStart, true, false)]
    public class NetPacketStreamStart
    {
        public int DeviceType;
        public uint DeviceId;
        public ulong StreamId;
        public StreamFlags uiFlags;
        public object StreamParameters;
    }
}
