/*
 * Builds a cluster communicator whose connection and communicator share one composite
 * serialization context, which uses the caller's extension context when given and otherwise the
 * SerializationContext property.
 */
using Prirorio.Model;
using Prirorio.Network.Communicator;
using Prirorio.Services;

namespace Prirorio.Network
{
	public class ClusterCommunicatorFactory:IClusterCommunicatorFactory
	{
		public INetSerializationContext SerializationContext { get; set; }

		public IClusterCommunicator Create(ClusterInfo clusterInfo, Configuration configuration, INetSerializationContext extSerializationContext)
		{
			var context = new CompositeSerializationContext(new DynamicSerializationContext(), new DefaultSerializationContext(configuration), extSerializationContext ?? SerializationContext);
			return new ClusterCommunicator(new ClusterConnection(clusterInfo, context), configuration, context);
		}
	}
}
