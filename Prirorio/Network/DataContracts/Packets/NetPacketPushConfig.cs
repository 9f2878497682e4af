/*
 * Command packet pushing device settings for NodeCount nodes.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.PushConfig, true, true)]
    public class NetPacketPushConfig
    {
        public int NodeCount;
        public DeviceSettings[] Nodes;
    }
}
