/*
 * Command packet naming a capture device mask and a net device type. The resolver field is kept
 * out of the JSON body by JsonIgnore.
 */
using Newtonsoft.Json;

namespace Prirorio.Network.DataContracts.Packets
{
    [NetCommand(NetCommand.ApplyDeferredSettings, true, true)]
    public class NetPacketApplyDeferredSettings
    {
        public ulong CaptureDeviceMask;
        public int DeviceType;
        [JsonIgnore]
        public INetParametersDefinitionResolver DefinitionResolver;
    }
}
