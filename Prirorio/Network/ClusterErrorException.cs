using System;
using System.Linq;
using Prirorio.Model;

namespace Prirorio.Network
{
    /// <summary>
    /// Thrown by a command the cluster answered with an error status.
    /// </summary>
    public class ClusterErrorException : Exception
    {
        public ClusterError Error { get; }

        public ClusterErrorException(ClusterError error)
            : base("Cluster error: " + string.Join("; ", error?.MachineErrors?.Select(x => $"machine {x.MachineId.Id}: {x.Text} ({x.Code})") ?? new string[0]))
        {
            Error = error;
        }
    }
}
