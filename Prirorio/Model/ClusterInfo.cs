using System.Net;

namespace Prirorio.Model
{
	/// <summary>
	/// A cluster found by discovery: its name and the manager's address.
	/// </summary>
	public class ClusterInfo
	{
		public string Name { get; }
		public IPEndPoint Endpoint { get; }

		public ClusterInfo(string name, IPEndPoint endpoint)
		{
			Name = name;
			Endpoint = endpoint;
		}
	}
}
