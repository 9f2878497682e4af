/*
 * Builds one MachineVm for each machine in the repository and builds the whole array again on
 * every topology change, so the view gets a new Machines array instead of in-place edits. The
 * power commands call the machine manager and show any failure in an error dialog instead of
 * letting it escape.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using NLog;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Services;
using Prism.Commands;
using Prism.Events;

namespace Prirorio.ViewModels.SystemTab
{
    /// <summary>
    /// The system tab: one MachineVm per recording machine, built again whenever the repository
    /// loads the cluster's machines, and the cameras' power.
    /// </summary>
    public class SystemVm : INotifyPropertyChanged
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IMachineRepository _repository;
        private readonly IClusterCommunicator _clusterCommunicator;
        private readonly IEventAggregator _eventAggregator;
        private readonly DialogService _dialogService;
        /// <summary>
        /// The array is always replaced whole, and the setter's notification is the only signal the
        /// view gets.
        /// </summary>
        private MachineVm[] _machines;

        public MachineVm[] Machines
        {
            get { return _machines; }
            private set
            {
                _machines = value;
                OnPropertyChanged();
            }
        }

        public ICommand PowerOnCommand { get; }
        public ICommand PowerOffCommand { get; }
        public event PropertyChangedEventHandler PropertyChanged;

        public SystemVm(IMachineRepository repository, IClusterCommunicator clusterCommunicator,
            IEventAggregator eventAggregator, DialogService dialogService, MachineManager machineManager)
        {
            _repository = repository;
            _clusterCommunicator = clusterCommunicator;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;

            // ThreadOption.UIThread keeps the rebuild on the UI thread, where the Machines binding
            // lives.
            eventAggregator.GetEvent<TopologyChangedEvent>().Subscribe(OnTopologyChanged, ThreadOption.UIThread);
            PowerOnCommand = new DelegateCommand(() => Power(machineManager.PowerOnCameras, "Failed to power on cameras"));
            PowerOffCommand = new DelegateCommand(() => Power(machineManager.PowerOffCameras, "Failed to power off cameras"));
            // Built once at construction as well; this gives an empty array until the repository
            // has loaded machines.
            CreateMachines();
        }

        private void OnTopologyChanged(TopologyChangedEventArgs obj) => CreateMachines();

        /// <summary>
        /// The repository has no machines before the session's configuration is loaded.
        /// </summary>
        private void CreateMachines()
        {
            // Each MachineVm is given the repository's Manager as it is at build time; a later
            // change to it reaches these objects only through the next topology event.
            Machines = _repository.Machines.Select(x =>
                new MachineVm(_repository.Manager, x, _repository, _clusterCommunicator, _eventAggregator, _dialogService)).ToArray();
        }

        /// <summary>
        /// This is async void so it fits DelegateCommand's Action. The catch is needed because an
        /// exception escaping an async void method is rethrown on the synchronization context and
        /// would end the application.
        /// </summary>
        private async void Power(Func<Task> power, string error)
        {
            try
            {
                await power();
            }
            catch (Exception e)
            {
                Logger.Error(e, error);
                _dialogService.ShowErrorDialog(error, e.Message, "Ok");
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
