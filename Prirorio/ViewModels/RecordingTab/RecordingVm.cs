/*
 * Drives the recording tab and answers the recording side of remote control through one set of
 * methods, so a button and a remote request follow the same checks. Each caller passes its own
 * IRmtRequestReporter: buttons pass this view model, whose Report fills Error, and remote requests
 * pass theirs. A successful start sets IsRecording at once, and the recording-state event confirms
 * or corrects it later; a stop leaves IsRecording to that event. Each new cluster configuration
 * rebuilds the previews, and cluster-status events refresh the readiness and CanStart flags that
 * the buttons bind to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using NLog;
using Prirorio.Annotations;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Services;
using Prirorio.Services.Application;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.RemoteControl.Requests;
using Prism.Commands;
using Prism.Events;

namespace Prirorio.ViewModels.RecordingTab
{
    /// <summary>
    /// The recording tab: the names of the next recording, starting and stopping it, trigger and
    /// motion-detection calibration, one live preview per camera and the settings of the selected
    /// camera. It also answers the remote requests of recording. Built on the UI thread, where its
    /// handlers run.
    /// </summary>
    public class RecordingVm : INotifyPropertyChanged, IRmtRequestReporter, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly RecordingManager _recordingManager;
        private readonly IPreviewManager _previewManager;
        private readonly MachineManager _machineManager;
        private readonly IMachineRepository _machineRepository;
        private readonly IClusterCommunicator _communicator;
        private readonly RmtRequestSubscriber _rmtSubscriber;
        private string _recordingName;
        private string _sceneName;
        private bool _isRecording;
        private bool _isStateChangePending;
        private string _error;
        private CameraPreviewVm _selectedCamera;

        public string RecordingName
        {
            get => _recordingName;
            set
            {
                _recordingName = value;
                OnPropertyChanged();
            }
        }

        public string SceneName
        {
            get => _sceneName;
            set
            {
                _sceneName = value;
                OnPropertyChanged();
            }
        }

        public bool IsRecording
        {
            get => _isRecording;
            private set
            {
                _isRecording = value;
                OnPropertyChanged();
                // CanStart is computed from this flag, so a binding to it only updates if its
                // change is raised here as well.
                OnPropertyChanged(nameof(CanStart));
            }
        }

        /// <summary>
        /// A start or stop is on its way to the cluster.
        /// </summary>
        public bool IsStateChangePending
        {
            get => _isStateChangePending;
            private set
            {
                _isStateChangePending = value;
                OnPropertyChanged();
                // Raised for the same reason as in IsRecording: while this is true CanStart is
                // false, so a second start cannot begin during a pending change.
                OnPropertyChanged(nameof(CanStart));
            }
        }

        /// <summary>
        /// The cluster is idle, its cameras are powered and the recording storage has room.
        /// </summary>
        public bool IsReadyForRecording => _machineRepository.Manager?.Status is ManagerStatus status &&
                                           (status.General == GeneralState.Ready || status.General == GeneralState.ReadyLive || status.General == GeneralState.Prerecording) &&
                                           status.Subsystem.CaptureDevicePowered && !status.Subsystem.RecordingStorageIsFull;

        /// <summary>
        /// This is not stored, so each of its inputs must raise its change: the IsRecording and
        /// IsStateChangePending setters do so, and so does OnClusterStatusChanged for
        /// IsReadyForRecording.
        /// </summary>
        public bool CanStart => !IsRecording && !IsStateChangePending && IsReadyForRecording;

        /// <summary>
        /// The last failure, or the problems of the last recording; null when there are none.
        /// </summary>
        public string Error
        {
            get => _error;
            private set
            {
                _error = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The collection owns its previews: ClosePreviews disposes each one before clearing, and
        /// OnClusterConfigured refills it for every configuration.
        /// </summary>
        public ObservableCollection<CameraPreviewVm> Cameras { get; } = new ObservableCollection<CameraPreviewVm>();

        public CameraPreviewVm SelectedCamera
        {
            get => _selectedCamera;
            set
            {
                _selectedCamera = value;
                // Setting null leaves Settings showing the last camera it was given.
                if (value != null)
                    Settings.Show(value.Camera);
                OnPropertyChanged();
            }
        }

        public DeviceSettingsVm Settings { get; }

        public ICommand StartCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand TriggerCommand { get; }
        public ICommand CalibrateCommand { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        public RecordingVm(RecordingManager recordingManager,
                           IPreviewManager previewManager,
                           MachineManager machineManager,
                           IMachineRepository machineRepository,
                           IClusterCommunicator communicator,
                           IEventAggregator eventAggregator,
                           IClusterEventsService clusterEventsService,
                           IDeviceParametersService deviceParametersService,
                           RmtRequestSubscriber rmtSubscriber)
        {
            _recordingManager = recordingManager;
            _previewManager = previewManager;
            _machineManager = machineManager;
            _machineRepository = machineRepository;
            _communicator = communicator;
            _rmtSubscriber = rmtSubscriber;
            Settings = new DeviceSettingsVm(machineManager, deviceParametersService) { CanHavePrivateParameters = true };

            // The commands pass this view model as the reporter, so their failures end up in
            // Error; remote requests pass their own reporter to the same Start, Stop and Run.
            StartCommand = Command(() => Start(this));
            StopCommand = Command(() => Stop(this));
            TriggerCommand = Command(() => Run(recordingManager.Trigger, "Failed to trigger", this));
            CalibrateCommand = Command(() => Run(recordingManager.CalibrateMotionDetection, "Failed to calibrate motion detection", this));

            // ThreadOption.UIThread makes Prism call these handlers on the UI thread, so they can
            // set bound properties directly.
            eventAggregator.GetEvent<RecordingStateChangedEvent>().Subscribe(OnRecordingStateChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<ClusterStatusChangedEvent>().Subscribe(OnClusterStatusChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<ClusterConfigurationChangedEvent>().Subscribe(OnParametersChanged, ThreadOption.UIThread);
            // After the repository has loaded the devices (0) and the previews were reset (1).
            clusterEventsService.SubscribeForClusterConfiguration(OnClusterConfigured, 2);
            ConfigureRmtAccess();
        }

        private void ConfigureRmtAccess()
        {
            _rmtSubscriber.RegisterRequest<StartRecordingRequest, ChangeRecordingStateResult>((request, reporter) => Start(reporter));
            _rmtSubscriber.RegisterRequest<StopRecordingRequest, ChangeRecordingStateResult>((request, reporter) => Stop(reporter));
            // A pending change is checked first, so during a stop, while IsRecording is still
            // true, the answer is StateChangePending rather than Recoding.
            _rmtSubscriber.RegisterRequest<GetRecordingStatusRequest, ChangeRecordingStateResult>((request, reporter) => Task.FromResult(
                IsStateChangePending ? ChangeRecordingStateResult.StateChangePending
                : IsRecording ? ChangeRecordingStateResult.Recoding
                : ChangeRecordingStateResult.NotRecording));
            _rmtSubscriber.RegisterRequest<SetRecordingNameRequest, ChangeRecordingStateResult>((request, reporter) =>
            {
                // Neither value is checked here; Start refuses blank names later, so this always
                // answers Ok.
                RecordingName = request.RecordingName;
                SceneName = request.SceneName;
                return Task.FromResult(ChangeRecordingStateResult.Ok);
            });
            _rmtSubscriber.RegisterRequest<SetCameraParametersRequest, ChangeCameraParametersResult>((request, reporter) => SetCameraParameters(request));
        }

        private ICommand Command(Func<Task> action)
        {
            return new DelegateCommand(async () =>
            {
                // Error is cleared before every command, so only the outcome of this run is shown;
                // remote requests never clear it.
                Error = null;
                await action();
            });
        }

        private async Task<ChangeRecordingStateResult> Start(IRmtRequestReporter reporter)
        {
            // Reports to the caller's reporter and returns the code; for a button this sets Error
            // to "Failed to start recording: " followed by the details.
            ChangeRecordingStateResult Refuse(ChangeRecordingStateResult result, string details)
            {
                reporter.Report("Failed to start recording", details);
                return result;
            }

            // The first failed check decides the answer. For example, a blank recording name while
            // already recording gives RecordingNameNotSet, not Recoding.
            if (string.IsNullOrWhiteSpace(RecordingName))
                return Refuse(ChangeRecordingStateResult.RecordingNameNotSet, "The recording name is not set");
            if (string.IsNullOrWhiteSpace(SceneName))
                return Refuse(ChangeRecordingStateResult.SceneNameNotSet, "The scene name is not set");
            if (IsStateChangePending)
                return Refuse(ChangeRecordingStateResult.StateChangePending, "A state change is pending");
            if (IsRecording)
                return Refuse(ChangeRecordingStateResult.Recoding, "Already recording");
            if (!IsReadyForRecording)
                return Refuse(ChangeRecordingStateResult.Error, "Not ready: " + _machineRepository.Manager?.Status.General);

            // The flag stays true across the await, so any start or stop that arrives meanwhile is
            // refused with StateChangePending. Run never throws, so the flag is always reset.
            IsStateChangePending = true;
            var started = await Run(() => _recordingManager.StartRecording(RecordingName, SceneName), "Failed to start recording", reporter);
            IsStateChangePending = false;
            // The recording state event confirms this later, or ends it.
            if (started)
                IsRecording = true;
            return started ? ChangeRecordingStateResult.Ok : ChangeRecordingStateResult.Error;
        }

        private async Task<ChangeRecordingStateResult> Stop(IRmtRequestReporter reporter)
        {
            // Unlike Start, these refusals return a code without calling the reporter, so a stop
            // clicked in the wrong state leaves Error empty.
            if (IsStateChangePending)
                return ChangeRecordingStateResult.StateChangePending;
            if (!IsRecording)
                return ChangeRecordingStateResult.NotRecording;

            IsStateChangePending = true;
            var stopped = await Run(_recordingManager.StopRecording, "Failed to stop recording", reporter);
            // IsRecording stays true here; only OnRecordingStateChanged clears it when the cluster
            // reports the stop.
            IsStateChangePending = false;
            return stopped ? ChangeRecordingStateResult.Ok : ChangeRecordingStateResult.Error;
        }

        /// <summary>
        /// Turns any exception into false, after logging it and passing the failure text and
        /// exception message to the reporter, so callers only have to check the result.
        /// </summary>
        private static async Task<bool> Run(Func<Task> action, string failure, IRmtRequestReporter reporter)
        {
            try
            {
                await action();
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, failure);
                reporter.Report(failure, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Each item names a camera and a parameter by title; its text is read as the parameter's
        /// definition reads it. The values of one camera are applied together.
        /// </summary>
        private async Task<ChangeCameraParametersResult> SetCameraParameters(SetCameraParametersRequest request)
        {
            var updates = new List<Tuple<Camera, KeyValuePair<int, object>, ChangeCameraParameterStatus>>();
            // ToArray runs the lambda at once, which fills updates before the loop below reads it.
            // The same status object sits in both lists, so an error set after a failed update
            // also shows in the returned result.
            var statuses = request.Parameters.Select(item =>
            {
                var status = new ChangeCameraParameterStatus { CameraName = item.CameraName, ParameterName = item.ParameterName };
                // A camera is found by its exact name and the first match wins. Items for unknown
                // cameras, missing or read-only parameters, or unparsable text get an error and
                // are never sent.
                var camera = _machineRepository.GetDevices<Camera>().FirstOrDefault(x => x.Name == item.CameraName);
                var definition = camera?.Parameters.Definition.FindByTitle(item.ParameterName);
                if (camera == null)
                    status.Error = "No such camera";
                else if (definition == null || definition.IsReadOnly)
                    status.Error = "No such writable parameter";
                else if (!definition.TryParse(item.ParameterValue, out var value))
                    status.Error = "Invalid value";
                else
                    updates.Add(Tuple.Create(camera, new KeyValuePair<int, object>(definition.Id, value), status));
                return status;
            }).ToArray();

            // One UpdateBasicSingle per camera. For example, items (A, gain), (A, exposure) and
            // (B, gain) make two calls; if A's call throws, both A statuses get its message and
            // B's stays without an error.
            foreach (var group in updates.GroupBy(x => x.Item1))
            {
                try
                {
                    await _machineManager.UpdateBasicSingle(group.Key, group.Select(x => x.Item2).ToArray());
                }
                catch (Exception e)
                {
                    foreach (var update in group)
                        update.Item3.Error = e.Message;
                }
            }

            return new ChangeCameraParametersResult { Results = statuses };
        }

        /// <summary>
        /// The previews follow the cameras of each new configuration; the selection is kept.
        /// </summary>
        private Task OnClusterConfigured(ICommunicationSession session)
        {
            // The id is read before the old previews are disposed. It is used to pick the same
            // camera in the new list, falling back to the first camera, or to null when there are
            // none.
            var selected = SelectedCamera?.Camera.Id;
            ClosePreviews();
            foreach (var camera in _machineRepository.GetDevices<Camera>())
                Cameras.Add(new CameraPreviewVm(camera, _previewManager, _communicator.PlaybackEventsSink));
            SelectedCamera = Cameras.FirstOrDefault(x => x.Camera.Id == selected) ?? Cameras.FirstOrDefault();
            // All the work is synchronous, so an already completed task is returned.
            return Task.FromResult<object>(null);
        }

        private void ClosePreviews()
        {
            foreach (var camera in Cameras)
                camera.Dispose();
            Cameras.Clear();
        }

        private void OnRecordingStateChanged(RecordingStateChangedEventArgs e)
        {
            IsRecording = e.IsRecording;
            // An event without errors keeps any earlier message in Error instead of clearing it.
            if (!string.IsNullOrWhiteSpace(e.Errors))
                Error = e.Errors;
            _rmtSubscriber.NotifyStatusChanged();
        }

        private void OnClusterStatusChanged(ClusterStatusChangedEventArgs e)
        {
            // Readiness is read live from the repository's manager status, so raising the change
            // notifications is enough to refresh the bindings.
            OnPropertyChanged(nameof(IsReadyForRecording));
            OnPropertyChanged(nameof(CanStart));
        }

        private void OnParametersChanged(ClusterConfigurationChangedEventArgs e)
        {
            // Shows the selected camera again so its settings reflect the new configuration.
            if (SelectedCamera != null)
                Settings.Show(SelectedCamera.Camera);
        }

        public void Report(string message, string details)
        {
            // For example, ("Failed to trigger", "Timeout") gives "Failed to trigger: Timeout",
            // and a null details value gives the message alone.
            Error = details == null ? message : message + ": " + details;
        }

        public void Dispose()
        {
            ClosePreviews();
            _rmtSubscriber.Dispose();
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
