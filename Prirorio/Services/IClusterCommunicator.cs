/*
 * Contract for a disposable link to a cluster. It reports connectivity, metrics, status,
 * telemetry, operation progress, errors and settings updates as events, exposes playback events
 * through an event aggregator, and opens sessions for requests.
 */
namespace Prirorio.Services {

using System;
using System.Threading.Tasks;
using Prirorio.Events;
using Prirorio.Model;
using Prism.Events;

public interface IClusterCommunicator : IDisposable {
    IEventAggregator PlaybackEventsSink { get; }
    event EventHandler<ClusterConnectivityChangedEventArgs> ClusterConnectivityChanged;
    event EventHandler<DataStreamConnectionInfo> DataStreamConnectivityChanged;
    event EventHandler<MachineMetricsReceivedEventArgs> MachineMetricsReceived;
    event EventHandler<ClusterStatusReceivedEventArgs> ClusterStatusReceived;
    event EventHandler<TelemetryReceivedEventArgs> TelemetryReceived;
    event EventHandler<MachineOperationProgressChangedEventArgs> CurrentOperationProgressChanged;
    event EventHandler<ClusterError> AsyncError;
    event EventHandler<DeviceSettingsUpdatedEventArgs> SettingsUpdated;
    bool SuspendReceive { get; set; }
    /// <summary>
    /// The returned session is IDisposable, so the caller owns it and disposes it.
    /// </summary>
    Task<ICommunicationSession> Communicate();
    Task<ICommunicationSession> ConfigCommunicate();
    void Start();
    Task RestartMachine(MachineId machineId, bool hardReset);
    Task QuitSoftwareCluster();
}
}
