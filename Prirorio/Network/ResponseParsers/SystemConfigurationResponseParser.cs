/*
 * Rebuilds the system configuration from a JSON node tree of four fixed levels: system, machines,
 * capture hardware and devices. Each node's definition creates the matching model entity, and Fill
 * copies the node's decoded values into that entity's Parameters. Children below the device level
 * are not read.
 */
using Prirorio.Model;
using Prirorio.Network.DataContracts.Responses;

namespace Prirorio.Network.ResponseParsers
{
    class SystemConfigurationResponseParser : IResponseParser
    {
        public object Parse(byte[] readBuffer, uint headerBodySize, object currentCommand, INetSerializationContext serializationContext)
        {
            var node = SerializationUtils.FromJson<NetEntityConfiguration>(readBuffer, serializationContext);
            var system = Fill(new SystemConfiguration(node.Definition), node);
            foreach (var machineNode in node.Children)
            {
                var machine = Fill(new MachineConfiguration(machineNode.Definition, machineNode.MachineId), machineNode);
                system.Machines.Add(machine);
                foreach (var hardwareNode in machineNode.Children)
                {
                    var hardware = Fill(new CaptureHardwareConfiguration(hardwareNode.Definition), hardwareNode);
                    machine.CaptureHardware.Add(hardware);
                    foreach (var deviceNode in hardwareNode.Children)
                        hardware.Devices.Add(Fill(new EntityConfiguration(deviceNode.Definition), deviceNode));
                }
            }
            return system;
        }

        /// <summary>
        /// Decodes node.Values in place before copying, so the node and the entity hold the same
        /// typed values. A key that is already in Parameters is overwritten, and a node without a
        /// definition throws.
        /// </summary>
        private static T Fill<T>(T entity, NetEntityConfiguration node) where T : EntityConfiguration
        {
            SerializationUtils.DecodeValues(node.Values, node.Definition.ParametersDefinition);
            foreach (var value in node.Values)
                entity.Parameters[value.Key] = value.Value;
            return entity;
        }
    }
}
