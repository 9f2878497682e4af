/*
 * Keeps the cluster model current. Communicator events for status, connectivity, metrics,
 * telemetry, operation progress and settings update the Manager, machines and devices, and each
 * session configuration reloads everything in LoadConfiguration. Connection state flows one way:
 * status and data-stream info set each machine's two states in UpdateMachines, and UpdateDevices
 * derives the device flags from them. Every parameter load or change goes through ApplyParameters
 * and then raises the configuration-changed event. The repository also acts as the definition
 * resolver that sessions use to decode parameter answers, and it hands out edit contexts that work
 * on deep copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Services.Application;
using Prirorio.Services.Settings;
using Prism.Events;

namespace Prirorio.Services
{
    /// <summary>
    /// The session's picture of the cluster. It follows the communicator's events, loads the
    /// machines and devices each time the session is configured, and tells the session's services
    /// what changed. The machine and device collections are replaced, never changed, so they can
    /// be enumerated while a new configuration arrives.
    /// </summary>
    public class MachineRepository : IMachineRepository, IDeviceParameterDefinitionResolver, IDisposable
    {
        /// <summary>
        /// The user-settings key under which SaveSettings stores the camera proxies and
        /// RestoreSettings reads them back.
        /// </summary>
        private const string CamerasSettingsKey = "Cameras";
        private readonly IClusterCommunicator _communicator;
        private readonly IEventAggregator _eventAggregator;
        private readonly IConfigurationService _configurationService;
        private readonly ObjectDifferenceBuilder _differenceBuilder = new ObjectDifferenceBuilder();
        /// <summary>
        /// Handed out by Lock; no method of this class takes it itself.
        /// </summary>
        private readonly AsyncLock _lock = new AsyncLock();
        /// <summary>
        /// The last status received. While it is null, UpdateMachines keeps each machine's own
        /// status.
        /// </summary>
        private ClusterStatus _status;
        /// <summary>
        /// The last data-stream info. It is null before any arrives and again after the cluster
        /// link drops, and while null it leaves DataConnectionState untouched in UpdateMachines.
        /// </summary>
        private DataStreamConnectionInfo _dataStreams;
        /// <summary>
        /// The last camera power state published. Null makes the next PublishCamerasPower publish
        /// whatever the state is.
        /// </summary>
        private bool? _areCamerasPowered;

        public Manager Manager { get; private set; }
        /// <summary>
        /// Starts empty so that the event handlers and queries can enumerate before the first
        /// configuration arrives.
        /// </summary>
        public IMachinesCollection Machines { get; private set; } = new MachinesCollection(new Machine[0]);
        public IDevicesCollection Devices { get; private set; } = new DevicesCollection(new ICaptureDevice[0]);
        public DeviceMapInfo DeviceMapInfo { get; private set; }

        public MachineRepository(IClusterCommunicator communicator, IEventAggregator eventAggregator, IClusterEventsService clusterEventsService, IConfigurationService configurationService)
        {
            _communicator = communicator;
            _eventAggregator = eventAggregator;
            _configurationService = configurationService;

            // Every handler subscribed here is removed again in Dispose.
            communicator.ClusterStatusReceived += OnClusterStatusReceived;
            communicator.ClusterConnectivityChanged += OnClusterConnectivityChanged;
            communicator.DataStreamConnectivityChanged += OnDataStreamConnectivityChanged;
            communicator.MachineMetricsReceived += OnMachineMetricsReceived;
            communicator.TelemetryReceived += OnTelemetryReceived;
            communicator.CurrentOperationProgressChanged += OnCurrentOperationProgressChanged;
            communicator.SettingsUpdated += OnSettingsUpdated;
            // Priority 0: the services configured after it read the devices.
            clusterEventsService.SubscribeForClusterConfiguration(LoadConfiguration, 0);
        }

        /// <summary>
        /// The status is queried first, since one sent before this session existed went to the
        /// previous one.
        /// </summary>
        private async Task LoadConfiguration(ICommunicationSession session)
        {
            // ApplyStatus creates Manager while it is still null, so the Manager writes further
            // down depend on this call coming first.
            ApplyStatus(await session.QueryStatus());
            var configuration = await session.GetConfiguration();
            var deviceInfo = await session.GetDeviceInfo();
            // A device without an info entry keeps its metadata as built, and a null DeviceInfos
            // skips all of them.
            foreach (var device in configuration.Devices)
            {
                var info = deviceInfo.DeviceInfos?.FirstOrDefault(x => x.DeviceId == device.Id);
                if (info != null)
                {
                    // Assumes every configured device is a DeviceMetadata; any other type throws
                    // InvalidCastException here.
                    var metadata = (DeviceMetadata)device;
                    metadata.Name = info.Name;
                    metadata.Position = info.Position;
                    device.ModelInfo = info.ModelInfo;
                }
            }
            // Parameters are loaded per device type and applied to the new devices before these
            // replace the published collection.
            await LoadParameters(configuration.Devices, type => session.LoadDeviceSettings(type, this));
            // Only the camera overlays are restored here; no saved parameter values are applied.
            RestoreSettings(configuration.Devices);

            Manager.ClusterName = configuration.Manager?.ClusterName;
            // A missing manager section resets version and license to their defaults rather than
            // keeping the old ones.
            Manager.Version = configuration.Manager?.Version ?? default(VersionInfo);
            Manager.License = configuration.Manager?.License ?? 0;
            Manager.GeneralStoragePath = await session.GetGeneralStoragePath();
            Machines = new MachinesCollection(configuration.Machines);
            Devices = new DevicesCollection(configuration.Devices);
            DeviceMapInfo = deviceInfo.DeviceMapInfo;
            // Runs after the swap, so the new machines pick up the last status and data-stream
            // state before the events go out.
            UpdateMachines();

            _eventAggregator.GetEvent<TopologyChangedEvent>().Publish(new TopologyChangedEventArgs());
            OnParametersChanged();
            // Cleared so that the power state is published after every configuration, even when it
            // has not changed.
            _areCamerasPowered = null;
            PublishCamerasPower();
        }

        private void OnClusterStatusReceived(object sender, ClusterStatusReceivedEventArgs e)
        {
            ApplyStatus(e.Status);
        }

        private void ApplyStatus(ClusterStatus status)
        {
            _status = status;
            (Manager ?? (Manager = new Manager())).Status = status.ManagerStatus;
            // The status-changed event always goes out, but machines-connection-changed goes out
            // only when some machine's ConnectionState actually moved.
            var connectionChanged = UpdateMachines();
            _eventAggregator.GetEvent<ClusterStatusChangedEvent>().Publish(new ClusterStatusChangedEventArgs());
            if (connectionChanged)
                OnMachinesConnectionChanged();
            PublishCamerasPower();
        }

        /// <summary>
        /// A machine is connected while its status is known and not offline. Returns whether a
        /// machine's connection changed.
        /// </summary>
        private bool UpdateMachines()
        {
            var changed = false;
            foreach (var machine in Machines)
            {
                // A machine the status does not list yet is Unknown, never without a status.
                machine.Status = _status?.MachineStatus?.FirstOrDefault(x => x.MachineId == machine.Id) ??
                                 machine.Status ??
                                 new MachineStatus { MachineId = machine.Id };
                // Offline and Unknown both count as Booting; every other general state counts as
                // Connected.
                var state = machine.Status.General == GeneralState.Offline || machine.Status.General == GeneralState.Unknown
                    ? MachineConnectionState.Booting
                    : MachineConnectionState.Connected;
                // Without data-stream info, DataConnectionState keeps its last value. With it, a
                // machine missing from ConnectedDataStreams becomes Booting.
                if (_dataStreams != null)
                    machine.DataConnectionState = _dataStreams.ConnectedDataStreams.ContainsKey(machine.Id) ? MachineConnectionState.Connected : MachineConnectionState.Booting;
                // Only ConnectionState counts as a change; a change of DataConnectionState alone
                // returns false.
                changed |= machine.ConnectionState != state;
                machine.ConnectionState = state;
            }
            UpdateDevices();
            return changed;
        }

        /// <summary>
        /// A device takes part while both links of its machine are up.
        /// </summary>
        private void UpdateDevices()
        {
            foreach (var device in Devices)
            {
                // A device whose machine is missing is offline, because a null ConnectionState is
                // never Connected.
                var machine = Machines.FirstOrDefault(x => x.Id == device.MachineId);
                device.IsOffline = machine?.ConnectionState != MachineConnectionState.Connected || machine.DataConnectionState != MachineConnectionState.Connected;
                device.IsActive = !device.IsOffline;
                // Compared with true because a missing machine, status or streaming list gives
                // null, which means not streaming.
                if (device is Camera camera)
                    camera.IsStreaming = machine?.Status?.StreamingDevices?.Contains(camera.Id) == true;
            }
        }

        private void PublishCamerasPower()
        {
            var arePowered = Manager.Status.Subsystem.CaptureDevicePowered;
            // Publishes only when the power flag differs from the last one published.
            if (_areCamerasPowered == arePowered)
                return;
            _areCamerasPowered = arePowered;
            _eventAggregator.GetEvent<CamerasPowerChangedEvent>().Publish(new CamerasPowerChangedEventArgs(arePowered));
        }

        private void OnMachinesConnectionChanged()
        {
            _eventAggregator.GetEvent<MachinesConnectionChangedEvent>().Publish(new MachinesConnectionChangedEventArgs());
        }

        private void OnParametersChanged()
        {
            _eventAggregator.GetEvent<ClusterConfigurationChangedEvent>().Publish(new ClusterConfigurationChangedEventArgs());
        }

        private void OnClusterConnectivityChanged(object sender, ClusterConnectivityChangedEventArgs e)
        {
            // Reconnects are handled by the next status and data-stream events, so only a loss is
            // acted on here.
            if (e.IsConnected)
                return;
            // With the info dropped, later status updates leave DataConnectionState at Booting
            // until new data-stream info arrives.
            _dataStreams = null;
            // Setting both states to Booting makes every device offline in UpdateDevices.
            foreach (var machine in Machines)
                machine.ConnectionState = machine.DataConnectionState = MachineConnectionState.Booting;
            UpdateDevices();
            OnMachinesConnectionChanged();
        }

        /// <summary>
        /// Kept, so machines loaded later by the configuration get the links that came up meanwhile.
        /// </summary>
        private void OnDataStreamConnectivityChanged(object sender, DataStreamConnectionInfo e)
        {
            _dataStreams = e;
            UpdateMachines();
            OnMachinesConnectionChanged();
        }

        private void OnMachineMetricsReceived(object sender, MachineMetricsReceivedEventArgs e)
        {
            var machine = Machines.FirstOrDefault(x => x.Id == e.MachineId);
            // Passes free space, which is total minus used, for Sts and then Lts, followed by
            // their totals. For example, an Sts total of 500 with 120 used gives 380 free.
            if (machine != null)
                machine.Metrics = new Machine.MetricsInfo(
                    e.Metrics.StsTotalSpace - e.Metrics.StsUsedSpace,
                    e.Metrics.LtsTotalSpace - e.Metrics.LtsUsedSpace,
                    e.Metrics.StsTotalSpace,
                    e.Metrics.LtsTotalSpace);
        }

        private void OnTelemetryReceived(object sender, TelemetryReceivedEventArgs e)
        {
            var machine = Machines.FirstOrDefault(x => x.Id == e.MachineId);
            if (machine == null)
                return;
            // Links each stream to the device with its id, or to null when none matches. A missing
            // telemetry or recording part links nothing but still replaces Telemetry.
            foreach (var stream in e.Telemetry?.Recording?.Streams ?? new StreamTelemetry[0])
                stream.CaptureDevice = Devices.FirstOrDefault(x => x.Id == stream.Id);
            machine.Telemetry = e.Telemetry;
        }

        private void OnCurrentOperationProgressChanged(object sender, MachineOperationProgressChangedEventArgs e)
        {
            // Progress that arrives before the first status has no Manager to hold it and is
            // dropped.
            if (Manager == null)
                return;
            Manager.CurrentOperationProgress = e.Progress;
            _eventAggregator.GetEvent<OperationProgressChanged>().Publish(new OperationProgressChangedEventArgs());
        }

        private void OnSettingsUpdated(object sender, DeviceSettingsUpdatedEventArgs e)
        {
            ApplyParameters(Devices, e.Parameters);
            OnParametersChanged();
        }

        private static async Task LoadParameters(IEnumerable<ICaptureDevice> devices, Func<Type, Task<DeviceParametersInfo[]>> load)
        {
            // Makes one request per distinct device class, awaited one after another. For example,
            // three cameras and one device of another class give two requests.
            foreach (var type in devices.Select(x => x.GetType()).Distinct().ToArray())
                ApplyParameters(devices, await load(type));
        }

        /// <summary>
        /// Parameters of another definition replace the device's; values of the same definition are
        /// merged into them.
        /// </summary>
        private static void ApplyParameters(IEnumerable<ICaptureDevice> devices, DeviceParametersInfo[] parameters)
        {
            foreach (var info in parameters)
            {
                // Entries for devices not in the given collection are skipped.
                var device = devices.FirstOrDefault(x => x.Id == info.DeviceId);
                if (device == null)
                    continue;
                // If the definitions differ, or the device has no parameters yet, the received set
                // is taken whole. Otherwise the received values are written over the existing
                // ones, and keys that were not received stay.
                if (device.Parameters?.Definition != info.Parameters.Definition)
                {
                    device.Parameters = info.Parameters;
                    continue;
                }
                foreach (var value in info.Parameters)
                    device.Parameters[value.Key] = value.Value;
            }
        }

        public Task<IMachinesStateEditContext> EditConfiguration()
        {
            // The copies are made at construction, so the context sees the devices as they were
            // when EditConfiguration was called.
            return Task.FromResult<IMachinesStateEditContext>(new MachinesStateEditContext(this));
        }

        public Task<IDisposable> Lock()
        {
            return _lock.Lock();
        }

        public async Task ApplyDeferredSettings(ICommunicationSession communicationSession)
        {
            // Deferred parameters are applied per device type, and the cluster's answers are
            // merged into the live devices.
            await LoadParameters(Devices, type => communicationSession.ApplyDefferedParameters(type, this));
            OnParametersChanged();
        }

        public async Task SynchronizeMachineHwParameters(ICommunicationSession communicationSession)
        {
            await LoadParameters(Devices, type => communicationSession.LoadDeviceSettings(type, this));
            OnParametersChanged();
        }

        public async Task ExecuteAction(ICommunicationSession communicationSession, ICaptureDevice captureDevice, int actionId, object value)
        {
            ApplyParameters(Devices, await communicationSession.ExecuteAction(captureDevice, actionId, value, this));
            OnParametersChanged();
        }

        public IDisposable TrackProgress(OperationCode operation)
        {
            // Sets the operation now; disposing the returned tracker resets it to None.
            SetOperation(operation);
            return new ProgressTracker(this);
        }

        private void SetOperation(OperationCode operation)
        {
            // Requires a Manager, which exists once the first status has been applied.
            Manager.CurrentOperation = operation;
            Manager.CurrentOperationProgress = 0;
            _eventAggregator.GetEvent<OperationProgressChanged>().Publish(new OperationProgressChangedEventArgs());
        }

        public TDevice GetDevice<TDevice>(DeviceId id) where TDevice : ICaptureDevice
        {
            // Returns default, which is null for reference types, when no device of that type has
            // the id.
            return GetDevices<TDevice>().FirstOrDefault(x => x.Id == id);
        }

        public IEnumerable<TDevice> GetDevices<TDevice>() where TDevice : ICaptureDevice
        {
            return Devices.OfType<TDevice>();
        }

        public IEnumerable<TDevice> GetDevices<TDevice>(Machine machine) where TDevice : ICaptureDevice
        {
            return GetDevices<TDevice>().Where(x => x.MachineId == machine.Id);
        }

        public DeviceParameterDefinition GetParametersDefinition(DeviceId deviceId)
        {
            return Devices.FirstOrDefault(x => x.Id == deviceId)?.Parameters?.Definition;
        }

        /// <summary>
        /// Keeps each camera's parameters and overlays in the user settings; the overlays come back
        /// with the next configuration.
        /// </summary>
        public void SaveSettings()
        {
            using (var writer = _configurationService.Edit())
            {
                // Every camera must have parameters with a definition, or the Select throws.
                writer.SetValues(CamerasSettingsKey, GetDevices<Camera>().Select(x => new CameraSerializationProxy
                {
                    Id = x.Id.Id,
                    MachineId = x.MachineId.Id,
                    ShowZebra = x.ShowZebra,
                    FocusAssist = x.FocusAssist,
                    ParametersDefinitionHash = x.Parameters.Definition.GetHashCode(),
                    CameraParameters = x.Parameters.Select(p => new DeviceParameterProxy(p.Key, p.Value)).ToList()
                }));
            }
        }

        private void RestoreSettings(IEnumerable<ICaptureDevice> devices)
        {
            // Anything stored under the key that is not a sequence of proxies counts as nothing
            // saved.
            var saved = _configurationService.GetValue<object>(CamerasSettingsKey) as IEnumerable<CameraSerializationProxy> ?? new CameraSerializationProxy[0];
            foreach (var camera in devices.OfType<Camera>())
            {
                // Cameras are matched by plain numeric device id and machine id.
                var proxy = saved.FirstOrDefault(x => x.Id == camera.Id.Id && x.MachineId == camera.MachineId.Id);
                if (proxy != null)
                {
                    camera.ShowZebra = proxy.ShowZebra;
                    camera.FocusAssist = proxy.FocusAssist;
                }
            }
        }

        public bool IsAllLocal()
        {
            // Also true when there are no machines. A machine without a status or endpoint makes
            // the result false.
            return Machines.All(x => x.Status?.Endpoint != null && IPAddress.IsLoopback(x.Status.Endpoint.Address));
        }

        public void Dispose()
        {
            _communicator.ClusterStatusReceived -= OnClusterStatusReceived;
            _communicator.ClusterConnectivityChanged -= OnClusterConnectivityChanged;
            _communicator.DataStreamConnectivityChanged -= OnDataStreamConnectivityChanged;
            _communicator.MachineMetricsReceived -= OnMachineMetricsReceived;
            _communicator.TelemetryReceived -= OnTelemetryReceived;
            _communicator.CurrentOperationProgressChanged -= OnCurrentOperationProgressChanged;
            _communicator.SettingsUpdated -= OnSettingsUpdated;
        }

        private class ProgressTracker : IDisposable
        {
            private MachineRepository _repository;

            public ProgressTracker(MachineRepository repository)
            {
                _repository = repository;
            }

            public void Dispose()
            {
                // The reference is null after the first Dispose, so disposing twice resets the
                // operation only once.
                _repository?.SetOperation(OperationCode.None);
                _repository = null;
            }
        }

        /// <summary>
        /// Edits copies of the devices. Saving takes what was edited and still differs from the
        /// repository's device: parameters go to the cluster, which answers with the values now in
        /// force; everything else, such as the overlays, is set on the repository's device only.
        /// </summary>
        private class MachinesStateEditContext : IMachinesStateEditContext
        {
            private readonly MachineRepository _repository;
            private readonly ICaptureDevice[] _devices;
            /// <summary>
            /// _snapshots and Devices are two separate deep copies. The snapshots hold the state at
            /// the start, Devices takes the edits, and _devices are the live repository objects,
            /// all in the same order.
            /// </summary>
            private readonly ICaptureDevice[] _snapshots;

            public IDevicesCollection Devices { get; }

            public MachinesStateEditContext(MachineRepository repository)
            {
                _repository = repository;
                _devices = repository.Devices.ToArray();
                _snapshots = _devices.Select(Utility.DeepClone).ToArray();
                Devices = new DevicesCollection(_devices.Select(Utility.DeepClone).ToList());
            }

            private ObjectsDifference[] GetChanges()
            {
                return _devices.Select((device, i) =>
                {
                    // The difference template depends only on the device's runtime type.
                    var template = _repository._differenceBuilder.BuildObjectDifferenceTempate(device.GetType());
                    // A change counts only when the edited copy differs from both the starting
                    // snapshot and the live device. For example, a value that the user set and the
                    // cluster has meanwhile also reached is dropped.
                    return template.BuildDifference(_snapshots[i], Devices[i]).Intersect(template.BuildDifference(device, Devices[i]));
                }).ToArray();
            }

            public async Task SaveChanges(ICommunicationSession communicationSession)
            {
                var changes = GetChanges();
                // Only DeviceParametersAccessor changes become parameter groups, with their values
                // read from the edited copy; devices without any such change are left out.
                var groups = changes.Select((x, i) => new DeviceParametersGroup(Devices[i], x.Changes.OfType<DeviceParametersAccessor>()
                        .Select(change => new KeyValuePair<int, object>(change.Key, change.GetValue(Devices[i]))).ToArray()))
                    .Where(x => x.Parameters.Length > 0).ToArray();
                if (groups.Length > 0)
                {
                    // The cluster's answers are merged into the live devices, not into the copies.
                    ApplyParameters(_devices, await communicationSession.ChangeDeviceParameters(groups, _repository));
                    _repository.OnParametersChanged();
                }
                // Reached only when the parameter request has completed. The remaining local
                // changes, such as the overlays, then go to the live devices.
                Apply(changes.Select(x => x.Filter(change => !(change is DeviceParametersAccessor))));
            }

            public void SaveLocalChangesOnly()
            {
                // Applies every change, parameters included, to the live devices without
                // contacting the cluster.
                Apply(GetChanges());
            }

            private void Apply(IEnumerable<ObjectsDifference> changes)
            {
                // Relies on the changes keeping the order of _devices, as GetChanges builds them.
                var i = 0;
                foreach (var difference in changes)
                {
                    difference.Apply(_devices[i], Devices[i]);
                    i++;
                }
            }
        }
    }
}
