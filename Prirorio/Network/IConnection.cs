using System.Net;
using Prirorio.Model;

namespace Prirorio.Network
{
    /// <summary>
    /// One link of the cluster connection: the manager link (machine id zero) or a data link.
    /// </summary>
    interface IConnection
    {
        MachineId MachineId { get; }
        IPEndPoint EndPoint { get; }
        bool SuspendReceive { set; }
        void Start();
        void Close(bool join);
    }
}
