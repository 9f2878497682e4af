/*
 * Collects the clusters that a discovery service reports during a timed search and returns their
 * endpoints. The constructor subscribes to the discovery event. Each report is grouped by name
 * into a FoundCluster, which keeps one entry per distinct endpoint. SearchForClusters always waits
 * the full time. SearchForCluster can end sooner: the event handler completes a shared completion
 * source once a report satisfies the predicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prirorio.Model;

namespace Prirorio.Services.Application;

class ClusterSeacher
{
    private readonly IClusterDiscovery _clusterDiscovery;
    private readonly List<FoundCluster> _clusters = new List<FoundCluster>();
    Func<ClusterInfo, bool> _predicate;
    TaskCompletionSource<object> _clusterFound = new TaskCompletionSource<object>();

    public ClusterSeacher(IClusterDiscovery clusterDiscovery)
    {
        _clusterDiscovery = clusterDiscovery;
        _clusterDiscovery.ClusterFound += ClusterDiscoveryOnClusterFound;
    }

    private void ClusterDiscoveryOnClusterFound(object sender, ClusterInfo clusterInfo)
    {
        // Reports are matched by name, so one cluster reached on several endpoints shares a single
        // entry.
        FoundCluster cluster = _clusters.FirstOrDefault(x => x.Name == clusterInfo.Name);
        if (cluster != null)
        {
            cluster.AddEndpoint(clusterInfo);
        }
        else
        {
            cluster = new FoundCluster(clusterInfo);
            _clusters.Add(cluster);
        }

        // Only the new report is tested. TrySetResult lets later matches pass without throwing
        // once the search has already been signalled.
        if (_predicate != null && _predicate.Invoke(clusterInfo))
            _clusterFound.TrySetResult(null);
    }


    public async Task<ClusterInfo[]> SearchForClusters(TimeSpan searchTime)
    {
        _predicate = null;
        _clusterDiscovery.StartDiscovery();
        await Task.Delay(searchTime);
        await _clusterDiscovery.Stop();

        return _clusters.SelectMany(x => x.Endpoints).ToArray();
    }

    public async Task<ClusterInfo> SearchForCluster(TimeSpan searchTime, Func<ClusterInfo, bool> predicate)
    {
        _predicate = predicate;
        // Each search needs a fresh source, because one completed by an earlier search would end
        // this wait at once.
        _clusterFound = new TaskCompletionSource<object>();
        _clusterDiscovery.StartDiscovery();

        await Task.WhenAny(Task.Delay(searchTime), _clusterFound.Task);

        await _clusterDiscovery.Stop();

        // The predicate runs again over all stored endpoints; FirstOrDefault gives null when the
        // time ran out with no match.
        return _clusters.SelectMany(x => x.Endpoints).FirstOrDefault(predicate);
    }

    class FoundCluster
    {
        public readonly string Name;
        public readonly List<ClusterInfo> Endpoints = new List<ClusterInfo>();

        public FoundCluster(ClusterInfo clusterInfo)
        {
            Endpoints.Add(clusterInfo);
            Name = clusterInfo.Name;
        }

        public void AddEndpoint(ClusterInfo info)
        {
            // Equals also handles null endpoints; a repeated endpoint keeps the first report and
            // drops the new one.
            if (Endpoints.Any(x => Equals(x.Endpoint, info.Endpoint)))
                return;

            Endpoints.Add(info);
        }
    }
}
