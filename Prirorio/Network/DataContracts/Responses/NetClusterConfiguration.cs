/*
 * Wire description of the cluster: the manager, the machines by id and name, and the devices. Each
 * device lists its machine, group and local ids, which are the same values CreateCaptureDevice
 * receives.
 */
using Prirorio.Model;

namespace Prirorio.Network.DataContracts.Responses
{
    /// <summary>
    /// Body of ResponseConfig; the serialization context builds the devices.
    /// </summary>
    public class NetClusterConfiguration
    {
        public class MachineDesc
        {
            public MachineId Id;
            public string Name;
        }

        public class DeviceDesc
        {
            public DeviceId Id;
            public MachineId MachineId;
            public int GroupId;
            public int LocalId;
        }

        public Manager Manager;
        public MachineDesc[] Machines;
        public DeviceDesc[] Devices;
    }
}
