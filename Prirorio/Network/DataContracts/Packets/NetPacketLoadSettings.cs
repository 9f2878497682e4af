/*
 * Command packet loading the saved settings set of a device type by name.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.LoadSettings, true, true)]
    public class NetPacketLoadSettings
    {
        public int DeviceType;
        public string Name;
    }
}
