/*
 * Command packet carrying settings for DeviceCount devices of one net device type. The resolver is
 * kept out of the JSON by JsonIgnore.
 */
using Newtonsoft.Json;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.DeviceParametersSet, true, false)]
    public class NetPacketDeviceParametersSet
    {
        public int DeviceType;
        public int DeviceCount;
        [JsonIgnore]
        public INetParametersDefinitionResolver DefinitionResolver;
        public DeviceSettings[] DeviceSettings;
    }
}
