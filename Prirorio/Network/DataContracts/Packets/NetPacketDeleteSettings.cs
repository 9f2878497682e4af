/*
 * Command packet naming a saved settings set and the net device type it belongs to.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.DeleteSettings, true, false)]
    public class NetPacketDeleteSettings
    {
        public int DeviceType;
        public string Name;
    }
}
