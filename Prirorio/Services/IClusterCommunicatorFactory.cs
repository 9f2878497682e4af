/*
 * Builds a cluster communicator from cluster info, configuration and serialization context.
 */
namespace Prirorio.Services {

using Model;

public interface IClusterCommunicatorFactory {
    IClusterCommunicator Create(ClusterInfo clusterInfo, Configuration configuration, INetSerializationContext serializationContext);
}
}
