using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Prism.Commands;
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

        /// <summary>
        /// Closes with the cluster given as the parameter; no parameter cancels.
        /// </summary>
        public ICommand CloseCommand { get; }
        public event EventHandler<object> Closed;

        public ClusterConnectionDialogVm(IClusterDiscovery clusterDiscovery, bool showCancel, bool autoconnect)
        {
            _clusterDiscovery = clusterDiscovery;
            ShowCancel = showCancel;
            _autoconnect = autoconnect;
            CloseCommand = new DelegateCommand<ClusterInfo>(Close);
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
                // Discovery reports a cluster again in every round.
                if (Clusters.Any(x => x.Endpoint.Equals(cluster.Endpoint)))
                    return;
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
