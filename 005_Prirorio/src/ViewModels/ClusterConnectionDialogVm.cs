using System;
using System.Collections.ObjectModel;
using System.Threading;
using Prirorio.Model;
using Prirorio.Services;

namespace Prirorio.ViewModels
{
    /// <summary>
    /// Lists the clusters discovery finds while the dialog is open and closes with the chosen one,
    /// or with null on cancel. With autoconnect the first cluster found is chosen.
    /// </summary>
    public class ClusterConnectionDialogVm : IDialogVm, IDisposable
    {
        private readonly IClusterDiscovery _clusterDiscovery;
        private readonly bool _autoconnect;
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();

        public ObservableCollection<ClusterInfo> Clusters { get; } = new ObservableCollection<ClusterInfo>();
        public bool ShowCancel { get; }
        public bool IsFullScreen => false;
        public event EventHandler<object> Closed;

        public ClusterConnectionDialogVm(IClusterDiscovery clusterDiscovery, bool showCancel, bool autoconnect)
        {
            _clusterDiscovery = clusterDiscovery;
            ShowCancel = showCancel;
            _autoconnect = autoconnect;
        }

        public void Initialize()
        {
            _clusterDiscovery.ClusterFound += OnClusterFound;
            _clusterDiscovery.StartDiscovery();
        }

        private void OnClusterFound(object sender, ClusterInfo cluster)
        {
            _synchronizationContext.Post(_ =>
            {
                Clusters.Add(cluster);
                if (_autoconnect)
                    Close(cluster);
            }, null);
        }

        /// <summary>
        /// Null cancels.
        /// </summary>
        public void Close(ClusterInfo cluster)
        {
            Closed?.Invoke(this, cluster);
        }

        public void Dispose()
        {
            _clusterDiscovery.ClusterFound -= OnClusterFound;
        }
    }
}
