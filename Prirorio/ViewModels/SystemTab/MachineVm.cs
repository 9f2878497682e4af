/*
 * View model for one cluster machine. It reads live state from a Machine object and a Manager, and
 * listens for cluster events through the event aggregator. Each event handler re-reads that state
 * and raises PropertyChanged so bound views refresh. Topology and configuration events rebuild the
 * input-device list. Status and connection events recompute the camera's power flag and refresh
 * every property. Two commands ask the user to confirm, then request a hard or soft restart
 * through the cluster communicator, and report any failure in an error dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Prirorio.Annotations;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Services;
using NLog;
using Prism.Commands;
using Prism.Events;

namespace Prirorio.ViewModels.SystemTab
{
    public class MachineVm : INotifyPropertyChanged
    {
        private readonly IClusterCommunicator _clusterCommunicator;
        private readonly DialogService _dialogService;
        private bool _isSelected;
        private InputDeviceVm[] _inputDevices;
        private bool _isCommandSelectorOpened;
        private readonly Manager _manager;
        private readonly IMachineRepository _repository;
        private readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Machine Machine { get; }
        public string Name => Machine.Name;
        public string Status => Machine.Status.ToString();

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value == _isSelected) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public bool IsCommandSelectorOpened
        {
            get { return _isCommandSelectorOpened; }
            set
            {
                if (value == _isCommandSelectorOpened) return;
                _isCommandSelectorOpened = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Checks run in priority order. A booting main link or a booting data link shows
        /// "Connecting..." even during a system error. Otherwise a system error shows its error
        /// text. Otherwise the manager's current operation description is shown, or null when the
        /// operation is None.
        /// </summary>
        public string CurrentOperationName
        {
            get
            {
                if (Machine.ConnectionState == MachineConnectionState.Booting ||
                    Machine.DataConnectionState == MachineConnectionState.Booting)
                    return "Connecting...";
                if (Machine.Status.General == GeneralState.SystemError)
                    return Machine.Status.ErrorInfo.Text;
                return _manager.CurrentOperation == OperationCode.None
                    ? null
                    : _manager.CurrentOperation.GetDescription();
            }
        }

        public InputDeviceVm[] InputDevices
        {
            get { return _inputDevices; }
            set
            {
                if (Equals(value, _inputDevices)) return;
                _inputDevices = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The manager's progress is multiplied by 100 for display, so 0.25 becomes 25.
        /// </summary>
        public float CurrentOperationProgress
        {
            get { return _manager.CurrentOperationProgress * 100; }
        }

        /// <summary>
        /// True only when both the main link and the data link are Connected; either one in Booting
        /// or Error makes it false.
        /// </summary>
        public bool IsConnected => Machine.ConnectionState == MachineConnectionState.Connected &&
                                   Machine.DataConnectionState == MachineConnectionState.Connected;

        /// <summary>
        /// Only the main ConnectionState is checked here, so a data-link error alone does not set
        /// this flag.
        /// </summary>
        public bool IsError =>
            Machine.ConnectionState == MachineConnectionState.Error ||
            Machine.Status.General == GeneralState.SystemError;

        public ICommand SoftRestartCommand { get; }
        public ICommand HardRestartCommand { get; }
        public event PropertyChangedEventHandler PropertyChanged;

        public MachineVm(Manager manager, Machine machine, IMachineRepository repository,
            IClusterCommunicator clusterCommunicator, IEventAggregator eventAggregator,
            DialogService dialogService)
        {
            _manager = manager;
            _repository = repository;
            _clusterCommunicator = clusterCommunicator;
            _dialogService = dialogService;
            Machine = machine;

            // ThreadOption.UIThread makes Prism run every handler on the UI thread, so
            // PropertyChanged and InputDevices changes reach bindings on the dispatcher.
            eventAggregator.GetEvent<ClusterStatusChangedEvent>().Subscribe(UpdateMachineState, ThreadOption.UIThread);
            eventAggregator.GetEvent<MachinesConnectionChangedEvent>()
                .Subscribe(UpdateMachineConnectionState, ThreadOption.UIThread);
            eventAggregator.GetEvent<OperationProgressChanged>()
                .Subscribe(OnMachineOperationProgressChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<TopologyChangedEvent>().Subscribe(OnTopologyChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<ClusterConfigurationChangedEvent>()
                .Subscribe(OnMachineConfigurationChanged, ThreadOption.UIThread);

            SoftRestartCommand = new DelegateCommand(OnSoftRestart);
            HardRestartCommand = new DelegateCommand(OnHardRestart);

            // Builds the initial device list, so InputDevices is set before any event arrives.
            EnumerateDevices();
        }

        private void OnMachineConfigurationChanged(ClusterConfigurationChangedEventArgs obj) => EnumerateDevices();

        private void OnTopologyChanged(TopologyChangedEventArgs obj) => EnumerateDevices();

        /// <summary>
        /// The list holds a camera entry only when the repository returns at least one Camera for
        /// this machine; otherwise it is an empty array. Arrays compare by reference, so assigning
        /// a new array always raises PropertyChanged.
        /// </summary>
        private void EnumerateDevices()
        {
            var devices = new List<InputDeviceVm>();
            if (_repository.GetDevices<Camera>(Machine).Any())
                devices.Add(new InputDeviceVm(InputDeviceType.Camera));
            InputDevices = devices.ToArray();
            // Freshly created device view models have not had their power state set yet, so the
            // current machine state is applied right after each rebuild.
            UpdateInputDevicesState();
        }

        private void UpdateInputDevicesState()
        {
            // Returns early if the list has not been built yet.
            if (InputDevices == null) return;
            var camDevice = InputDevices.FirstOrDefault(x => x.Type == InputDeviceType.Camera);
            // The camera counts as powered only when the subsystem reports the capture device
            // powered and both links are Connected.
            if (camDevice != null)
                camDevice.IsPowered = Machine.Status.Subsystem.CaptureDevicePowered
                                      && Machine.ConnectionState == MachineConnectionState.Connected
                                      && Machine.DataConnectionState == MachineConnectionState.Connected;
        }

        /// <summary>
        /// Only the two operation properties are refreshed here; the event arguments are not used.
        /// </summary>
        private void OnMachineOperationProgressChanged(OperationProgressChangedEventArgs obj)
        {
            OnPropertyChanged("CurrentOperationName");
            OnPropertyChanged("CurrentOperationProgress");
        }

        private async void OnHardRestart()
        {
            // Closes the command selector before the confirmation dialog appears.
            IsCommandSelectorOpened = false;
            // If the user declines, the method returns without sending anything. The second
            // RestartMachine argument is true here, which marks the hard reboot.
            if (!await _dialogService.ShowConfirmation("Are you sure you want to reboot Recorder?", string.Empty)) return;

            // The handler is async void, so this catch is the only place a failed restart request
            // is handled; without it the exception would escape the command.
            try
            {
                await _clusterCommunicator.RestartMachine(Machine.Id, true);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to reboot Recorder");
                _dialogService.ShowErrorDialog("Failed to reboot Recorder", e.Message, "Ok", DialogType.Error);
            }
        }

        private async void OnSoftRestart()
        {
            IsCommandSelectorOpened = false;
            if (!await _dialogService.ShowConfirmation("Are you sure you want to restart Recording Server App?", string.Empty)) return;

            try
            {
                // Passes false, which selects the soft restart of the server app instead of a
                // reboot.
                await _clusterCommunicator.RestartMachine(Machine.Id, false);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to Recording Server App");
                _dialogService.ShowErrorDialog("Failed to soft restart Recording Server App", e.Message, "Ok",
                    DialogType.Error);
            }
        }

        private void UpdateMachineConnectionState(MachinesConnectionChangedEventArgs obj)
        {
            Logger.Debug(
                $"Machine {Machine.Id.Id} connection state updated. {Machine.Status.General}, {Machine.ConnectionState}, {Machine.DataConnectionState}");
            // Device power is recomputed before notifying, so bindings see the current camera
            // state.
            UpdateInputDevicesState();
            // A null property name tells WPF bindings that every property on this object may have
            // changed.
            OnPropertyChanged(null);
        }

        private void UpdateMachineState(ClusterStatusChangedEventArgs obj)
        {
            Logger.Debug(
                $"Machine {Machine.Id.Id} status updated. {Machine.Status.General}, {Machine.ConnectionState}, {Machine.DataConnectionState}");
            UpdateInputDevicesState();
            OnPropertyChanged(null);
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
