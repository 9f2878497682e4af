/*
 * Command packet stopping the stream of one device of a net device type.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.StreamStop, true, false)]
    public class NetPacketStreamStop
    {
        public int DeviceType;
        public uint DeviceId;
    }
}
