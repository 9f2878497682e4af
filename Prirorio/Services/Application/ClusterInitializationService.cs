/*
 * Opens a session and runs the registered initialization callbacks when the cluster manager
 * reports a usable status after being offline or absent, or after a failed attempt. A flag under a
 * lock records whether initialization is owed: an offline or missing manager sets it, the first
 * usable status clears it and starts InitializeSession, and a failure sets it again so the next
 * usable status retries. After success the application is marked ready, and the main view switches
 * to the recording or media tab if the cluster is in that state. Remote ClusterStatusRequest calls
 * are answered with a copy of the manager status, and remote clients are notified after each
 * status change and each initialization attempt.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Prirorio.Events;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.RemoteControl.Requests;
using Prism.Events;

namespace Prirorio.Services.Application
{
    class ClusterInitializationService : IInitializable, IDisposable
    {
        private readonly ClusterEventsService _clusterEventsService;
        private readonly IMachineRepository _machineRepository;
        private readonly IClusterCommunicator _clusterCommunicator;
        private readonly ApplicationService _applicationService;
        private readonly ViewModels.MainVm _mainVm;
        private readonly RmtRequestSubscriber _rmtSubscriber;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Starts true so the first usable status after construction initializes.
        /// </summary>
        private bool _requiresInitialization = true;
        private readonly object _sync = new object();

        public ClusterInitializationService(ClusterEventsService clusterEventsService, IMachineRepository machineRepository, IClusterCommunicator clusterCommunicator, IEventAggregator eventAggregator
            , ApplicationService applicationService, ViewModels.MainVm mainVm, RmtRequestSubscriber rmtSubscriber)
        {
            _clusterEventsService = clusterEventsService;
            _machineRepository = machineRepository;
            _clusterCommunicator = clusterCommunicator;
            _applicationService = applicationService;
            _mainVm = mainVm;
            _rmtSubscriber = rmtSubscriber;
            // Subscribed in the constructor, so status events are handled from construction
            // onward.
            eventAggregator.GetEvent<ClusterStatusChangedEvent>().Subscribe(OnClusterStatusChanged);
            ConfigureRmtAccess();
        }

        private void ConfigureRmtAccess()
        {
            // With no manager the reply is a new Offline status; otherwise a deep clone, so the
            // reply does not share the live status object with the repository.
            _rmtSubscriber.RegisterRequest<ClusterStatusRequest, Model.ManagerStatus>((request, reporter) =>
            {
                var status = new Model.ManagerStatus()
                {
                    General = Model.GeneralState.Offline,
                };
                if (_machineRepository.Manager != null)
                {
                    status = Utility.DeepClone(_machineRepository.Manager.Status);
                }

                return System.Threading.Tasks.Task.FromResult(status);
            });
        }

        private void OnClusterStatusChanged(ClusterStatusChangedEventArgs obj)
        {
            // Example: Offline sets the flag; Recording then clears it and starts
            // InitializeSession; a second Recording finds it cleared and does nothing;
            // StorageMissing falls through both branches, leaving the flag as it was and starting
            // nothing.
            if (_machineRepository.Manager == null || _machineRepository.Manager.Status.General == Model.GeneralState.Offline)
            {
                Logger.Debug("Cluster is not ready for a work. Waiting for all recorders to connect...");
                lock (_sync)
                {
                    _requiresInitialization = true;
                }
            }
            else if (_machineRepository.Manager.Status.General != Model.GeneralState.Offline && _machineRepository.Manager.Status.General != Model.GeneralState.StorageMissing)
            {
                Logger.Debug("New status received - cluster is ready");
                bool requiresInitialization;
                // Test and clear happen in one lock so two status events handled at once start
                // only one initialization.
                lock (_sync)
                {
                    requiresInitialization = _requiresInitialization;
                    if (_requiresInitialization)
                    {
                        Logger.Debug("All recorders connected.");
                        _requiresInitialization = false;
                    }
                }

                if (requiresInitialization)
                {
                    InitializeSession();
                }
            }

            // Reached for every status, including StorageMissing.
            _rmtSubscriber.NotifyStatusChanged();
        }

        /// <summary>
        /// As async void it catches its own errors; on failure the flag is set again so the next
        /// usable status retries.
        /// </summary>
        private async void InitializeSession()
        {
            try
            {
                Logger.Debug("Initializing session.");
                // The connection is disposed before SetReady, ending the session before readiness
                // is reported.
                using (var connection = await _clusterCommunicator.Communicate())
                {
                    await _clusterEventsService.InvokeInitializationSubsriptions(connection);
                }
                _applicationService.SetReady();
                // Reads the status again after the awaits, so the tab follows the state at
                // completion, not the status that started it; other states leave the tab
                // unchanged.
                switch (_machineRepository.Manager.Status.General)
                {
                    case Model.GeneralState.Recording:
                        _mainVm.SelectTabByType(typeof(ViewModels.RecordingTab.RecordingVm));
                        break;
                    case Model.GeneralState.MediaPlayback:
                        _mainVm.SelectTabByType(typeof(ViewModels.MediaManagementTab.MediaManagementVm));
                        break;
                }
            }
            catch (Exception e)
            {
                lock (_sync)
                {
                    _requiresInitialization = true;
                }
                _applicationService.SetError(e);
            }

            // Runs after success and failure alike.
            _rmtSubscriber.NotifyStatusChanged();
        }

        /// <summary>
        /// Empty because all subscriptions are made in the constructor.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Drops the remote handler, so the next session's service answers.
        /// </summary>
        public void Dispose()
        {
            _rmtSubscriber.Dispose();
        }
    }
}
