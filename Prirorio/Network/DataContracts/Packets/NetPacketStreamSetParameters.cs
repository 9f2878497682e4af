/*
 * Command packet changing the stream parameters of one device of a net device type.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.StreamSetParameters, true, false)]
    public class NetPacketStreamSetParameters
    {
        public int DeviceType;
        public uint DeviceId;
        public object StreamParameters;
    }
}
