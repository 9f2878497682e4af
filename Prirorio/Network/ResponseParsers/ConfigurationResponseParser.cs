/*
 * Turns a JSON cluster configuration body into the model's ClusterConfiguration. Machines are
 * rebuilt from their id and name alone, and each device is built by the serialization context from
 * its id, machine, group and local ids.
 */
using System.Linq;
using Prirorio.Model;
using Prirorio.Network.DataContracts.Responses;

namespace Prirorio.Network.ResponseParsers
{
    /// <summary>
    /// Devices the serialization context cannot build are left out.
    /// </summary>
    class ConfigurationResponseParser : IResponseParser
    {
        public object Parse(byte[] readBuffer, uint headerBodySize, object currentCommand, INetSerializationContext serializationContext)
        {
            var configuration = SerializationUtils.FromJson<NetClusterConfiguration>(readBuffer, serializationContext);
            // The manager section is passed on as received, and the order of machines and of the
            // surviving devices follows the body.
            return new ClusterConfiguration(configuration.Manager,
                configuration.Machines.Select(x => new Machine(x.Id, x.Name)).ToArray(),
                configuration.Devices.Select(x => serializationContext.CreateCaptureDevice(x.Id, x.MachineId, x.GroupId, x.LocalId))
                    .Where(x => x != null).ToArray());
        }
    }
}
