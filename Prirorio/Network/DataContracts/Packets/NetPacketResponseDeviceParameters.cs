using System.Collections.Generic;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Packets
{
    /// <summary>
    /// The values a device holds after a change; ResponseDeviceParameters carries a list of these.
    /// </summary>
    public class NetPacketResponseDeviceParameters
    {
        public DeviceId DeviceId;
        public Dictionary<int, object> Parameters = new Dictionary<int, object>();
    }
}
