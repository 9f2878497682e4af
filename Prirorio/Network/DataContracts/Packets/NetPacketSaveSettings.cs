/*
 * Command packet saving a device type's current settings under a name.
 */
namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.SaveSettings, true, false)]
    public class NetPacketSaveSettings
    {
        public int DeviceType;
        public string Name;
    }
}
