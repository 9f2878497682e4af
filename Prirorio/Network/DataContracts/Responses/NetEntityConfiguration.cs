using System.Collections.Generic;
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Responses
{
    /// <summary>
    /// Body of ResponseSystemConfig: the system node, whose children are the machines (with
    /// MachineId), theirs the capture hardware, and theirs the devices.
    /// </summary>
    public class NetEntityConfiguration
    {
        public EntityDefinition Definition;
        public Dictionary<int, object> Values = new Dictionary<int, object>();
        public MachineId MachineId;
        public NetEntityConfiguration[] Children = new NetEntityConfiguration[0];
    }
}
