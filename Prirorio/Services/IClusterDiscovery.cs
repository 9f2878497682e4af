/*
 * Starts a cluster search that reports found clusters and errors through events; Stop is
 * awaitable.
 */
namespace Prirorio.Services {
using System;
using System.Threading.Tasks;
using Model;

public interface IClusterDiscovery {
    event EventHandler<ClusterInfo> ClusterFound;
    event EventHandler<Exception> Error;
    void StartDiscovery();
    Task Stop();
}
}
