/*
 * Builds and rebuilds the client's per-cluster object graph, and publishes whether the system is
 * ready. Initialize finds a cluster: first a loopback one within a timeout, otherwise one chosen
 * in a selection dialog. ConnectToCluster then creates a connection container holding the cluster
 * communicator. StartNewSession builds a child app container of session singletons on the UI
 * thread, initializes them and loads the tabs. IsReady and LastError are changed by the Set and
 * Reset methods, broadcast on the master event aggregator and returned to remote status requests.
 * Events also flow both ways between the master aggregator and the aggregator of the current
 * session.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using Unity;
using Prism.Events;
using NLog;
using Prirorio.Events;
using Prirorio.ViewModels;
using Prirorio.Model;
using Prirorio.Network.DataContracts;
using Prirorio.Services.Application;

namespace Prirorio.Services
{
    public class ApplicationService : IInitializable, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IUnityContainer _masterContainer;
        private readonly DialogService _dialogService;
        private readonly IEventAggregator _masterEventAggregator;
        private readonly IClusterCommunicatorFactory _clusterCommunicatorFactory;
        private readonly IClusterDiscovery _clusterDiscovery;
        private readonly Configuration _configuration;
        private readonly MainVm _mainVm;
        /// <summary>
        /// Child of the master container, replaced on every connect; it holds the
        /// IClusterCommunicator registration.
        /// </summary>
        private IUnityContainer _connectionContainer;
        /// <summary>
        /// Child of the connection container, rebuilt on every session start; disposing it releases
        /// the session singletons.
        /// </summary>
        private IUnityContainer _appContainer;
        private ClusterInfo _currentCluster;
        /// <summary>
        /// Aggregator of the current session, null until the first session is built, which is why
        /// OnSystemStatusChanged uses a null-conditional call.
        /// </summary>
        private IEventAggregator _appContainerEventAggregator;
        /// <summary>
        /// Serializes StartNewSession so two sessions are never built at once; it stays held until
        /// the UI-thread build signals completion.
        /// </summary>
        private readonly AsyncLock _sessionLock = new AsyncLock();
        /// <summary>
        /// Captured in the constructor, so the service must be created on the UI thread;
        /// StartNewSession posts the container build to this context.
        /// </summary>
        private readonly SynchronizationContext _synchronizationContext;
        /// <summary>
        /// Repository of the current session, attached to ready and not-ready status events; null
        /// before the first session is built.
        /// </summary>
        private IMachineRepository _appMachineRepository;

        public bool IsReady { get; private set; }
        public Exception LastError { get; private set; }
        Services.RemoteControl.RmtRequestSubscriber _rmtRequestSubscriber;

        public ApplicationService(
            IUnityContainer masterContainer, 
            DialogService dialogService,
            IEventAggregator masterEventAggregator,
            IClusterCommunicatorFactory clusterCommunicatorFactory,
            IClusterDiscovery clusterDiscovery,
            Configuration configuration,
            MainVm mainVm,
            RemoteControl.RmtRequestSubscriber rmtSubscriber)
        {
            _masterContainer = masterContainer;
            _dialogService = dialogService;
            _masterEventAggregator = masterEventAggregator;
            _clusterCommunicatorFactory = clusterCommunicatorFactory;
            _clusterDiscovery = clusterDiscovery;
            _configuration = configuration;
            _mainVm = mainVm;
            _rmtRequestSubscriber = rmtSubscriber;
            _synchronizationContext = SynchronizationContext.Current;

            // Master status changes are pushed into the current session's aggregator, and
            // remote-control clients are told the status changed.
            _masterEventAggregator.GetEvent<SystemStatusChangedEvent>().Subscribe(obj =>
            {
                OnSystemStatusChanged(obj);
                _rmtRequestSubscriber.NotifyStatusChanged();
            });

            ConfigureRmtAccess();
        }

        private void ConfigureRmtAccess()
        {
            // Remote status queries get an already completed task built from the current IsReady
            // and LastError values.
            _rmtRequestSubscriber.RegisterRequest<RemoteControl.Requests.SystemStatusRequest, RemoteControl.Requests.SystemStatusInfo>(
                (request, reporter) => Task.FromResult(new RemoteControl.Requests.SystemStatusInfo
                {
                    IsReady = this.IsReady,
                    LastError = this.LastError
                }));
        }

        public void SetReady()
        {
            // Becoming ready also clears any earlier error; the event carries the current
            // session's machine repository.
            IsReady = true;
            LastError = null;
            _masterEventAggregator.GetEvent<SystemStatusChangedEvent>().Publish(new SystemStatusChangedEventArgs(true, _appMachineRepository));
        }

        public void ResetError()
        {
            LastError = null;
            _masterEventAggregator.GetEvent<SystemStatusChangedEvent>().Publish(new SystemStatusChangedEventArgs(IsReady, _appMachineRepository));
        }

        public void SetError(Exception ex)
        {
            IsReady = false;
            LastError = ex;
            // The error form of the event carries only the exception, not the repository.
            _masterEventAggregator.GetEvent<SystemStatusChangedEvent>().Publish(new SystemStatusChangedEventArgs(ex));
        }

        public void ResetReady()
        {
            IsReady = false;
            // While an error is recorded nothing is published, so the error status already
            // broadcast by SetError stays in effect.
            if (LastError == null)
            {
                _masterEventAggregator.GetEvent<SystemStatusChangedEvent>().Publish(new SystemStatusChangedEventArgs(false, _appMachineRepository));
            }
        }

        public Task Restart()
        {
            // Reconnects to the cluster already held in _currentCluster, rebuilding both the
            // connection and the session containers.
            return ConnectToCluster();
        }

        private ClusterCommunicatorManager NewConnectionContainer(ClusterInfo clusterInfo)
        {
            Logger.Debug("Disposing old connection container");
            // The previous connection container, with everything registered in it, is disposed
            // before a new child of the master container replaces it.
            _connectionContainer?.Dispose();

            Logger.Debug("Initializing new connection container");
            _connectionContainer = _masterContainer.CreateChildContainer();

            var communicator = _clusterCommunicatorFactory.Create(clusterInfo, _configuration, null);
            // The raw communicator is wrapped in a manager, and the manager is the
            // IClusterCommunicator singleton that services resolve.
            var manager = new ClusterCommunicatorManager(this);
            manager.SetCommunicator(communicator);
            _connectionContainer.RegisterInstance<IClusterCommunicator>(manager, new Unity.Lifetime.ContainerControlledLifetimeManager());

            Logger.Debug("New connection container created");
            return manager;
        }

        private async Task ConfigureLogging(ICommunicationSession session)
        {
            // Only runs when the client is configured to follow the server's log levels; otherwise
            // the local rules are left alone.
            if (!_configuration.SyncClientLogLevelWithServer)
            {
                return;
            }

            try
            {
                if (((EntityConfiguration)await session.GetConfig()).Parameters.TryGetValue(WellKnownConfigParameterIds.GlobalLogLevels, out var obj))
                {
                    // Bits 8 to 11 of the parameter hold the level, for example a value of 0x0300
                    // gives (0x0300 >> 8) & 0xf = 3.
                    int logLevel = ((int)((long)Convert.ChangeType(obj, TypeCode.Int64) >> 8) & 0xf);
                    // NLog ordinals run from Trace 0 to Fatal 5, so a level of 3 gives 5 - 3 = 2
                    // omitted levels. Trace and Debug are disabled and Info, Warn and Error
                    // enabled. Any level of 5 or more omits none.
                    int numLevelsOmitted = Math.Max(LogLevel.Fatal.Ordinal - logLevel, 0);
                    foreach (var rule in LogManager.Configuration.LoggingRules)
                    {
                        // The loop stops below Fatal, so the Fatal level of a rule is never
                        // toggled.
                        for (int i = 0; i < LogLevel.Fatal.Ordinal; i++)
                        {
                            if (i < numLevelsOmitted)
                            {
                                rule.DisableLoggingForLevel(LogLevel.FromOrdinal(i));
                            }
                            else
                            {
                                rule.EnableLoggingForLevel(LogLevel.FromOrdinal(i));
                            }
                        }
                    }
                    LogManager.ReconfigExistingLoggers();
                    // Written at Fatal so the toggling above does not filter it; the name is that
                    // of the lowest enabled level, Info in the example.
                    Logger.Fatal("Changing log level to '" + LogLevel.FromOrdinal(numLevelsOmitted).Name + "'");
                }
            }
            catch (Exception)
            {
                // Do not impact session startup because of this
            }
        }

        public async Task ConfigureSession(ICommunicationSession session)
        {
            await ConfigureLogging(session);
            // Returns quietly when no session has been built yet or the resolved service is not
            // the concrete ClusterEventsService.
            var service = _appContainer?.Resolve<IClusterEventsService>() as ClusterEventsService;
            if (service == null)
            {
                return;
            }

            await service.InvokeConfigurationSubsriptions(session);
        }

        /// <summary>
        /// Runs on the captured UI context and reports through completion, because an exception
        /// thrown inside a posted callback would not reach the awaiting caller.
        /// </summary>
        private void StartNewSessionInt(TaskCompletionSource<object> completion)
        {
            try
            {
                Logger.Trace("Configuring app container...");

                var connection = _connectionContainer;
                // The previous session's container and its singletons are disposed before a new
                // one is created from the current connection container.
                _appContainer?.Dispose();
                _appContainer = connection.CreateChildContainer();

                // A fresh aggregator per session, so subscriptions made on the old aggregator are
                // not carried into the new session.
                _appContainerEventAggregator = new EventAggregator();

                _appContainer.RegisterInstance<IEventAggregator>(_appContainerEventAggregator, new Unity.Lifetime.ContainerControlledLifetimeManager());
                // Concrete classes are the singletons and the interfaces map to them, so a
                // constructor that asks for the class gets the same instance.
                _appContainer.RegisterType<ClusterEventsService>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                _appContainer.RegisterType<IClusterEventsService, ClusterEventsService>();
                _appContainer.RegisterType<IMachineRepository, MachineRepository>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                _appContainer.RegisterType<ClusterInitializationService>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                _appContainer.RegisterType<UserActivityService>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                _appContainer.RegisterType<MachineManager>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                _appContainer.RegisterType<RecordingManager>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                _appContainer.RegisterType<StorageManager>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                _appContainer.RegisterType<PreviewManager>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                // Same pattern as ClusterEventsService: the interface maps to the concrete
                // singleton, so both resolve to one instance.
                _appContainer.RegisterType<IPreviewManager, PreviewManager>();
                _appContainer.RegisterType<LongRunningTaskManager>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                _appContainer.RegisterType<MediaManager>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                _appContainer.RegisterType<NotificationService>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                _appContainer.RegisterType<KeyboardService, KeyboardService>(new Unity.Lifetime.ContainerControlledLifetimeManager());
                // The tabs are session singletons too, so they are disposed with the session.
                foreach (var page in _configuration.Pages)
                    _appContainer.RegisterType(page, new Unity.Lifetime.ContainerControlledLifetimeManager());
                // Resolving here creates the session's repository singleton and keeps it for
                // status events.
                _appMachineRepository = _appContainer.Resolve<IMachineRepository>();

                SetupEventsForwarding(_appContainerEventAggregator);

                // The app container's registrations also list those inherited from the connection
                // container, so IInitializable types registered there are collected in order to be
                // skipped below.
                var connectionRegistrations = connection.Registrations.Where(i => (typeof(IInitializable).IsAssignableFrom(i.MappedToType))).ToArray();

                var instancesRef = _appContainer.Registrations.Where(i => typeof(IInitializable).IsAssignableFrom(i.MappedToType));

                Logger.Trace("Initializing services...");

                foreach (var instanceRef in instancesRef)
                {
                    // A registration is skipped only when both its registered and mapped types
                    // match a connection-container entry. Every other one is resolved, which
                    // creates its singleton, and Initialize is called on the instance.
                    if (!connectionRegistrations.Any(x => x.RegisteredType == instanceRef.RegisteredType && x.MappedToType == instanceRef.MappedToType))
                    {
                        (_appContainer.Resolve(instanceRef.RegisteredType) as IInitializable)?.Initialize();
                    }
                }

                Logger.Trace("Loading UI...");

                // Tabs are resolved from the new container only after the services have been
                // initialized.
                _mainVm.LoadTabs(_appContainer);

                completion.SetResult(null);

                Logger.Trace("New session is ready");
            }
            catch (Exception e)
            {
                // Any failure in the build faults the awaited task, so StartNewSession throws it
                // to its own caller.
                completion.SetException(e);
            }
        }

        public async Task StartNewSession()
        {
            // A new session starts with no recorded error; nothing is published for this change.
            LastError = null;

            Logger.Trace("Starting new session");

            using (await _sessionLock.Lock())
            {
                TaskCompletionSource<object> sessionCompletion = new TaskCompletionSource<object>();

                // The build is posted to the UI context, and the lock stays held until the build
                // completes or fails.
                _synchronizationContext.Post(_ =>
                {
                    StartNewSessionInt(sessionCompletion);
                }, null);

                await sessionCompletion.Task;
            }

            Logger.Trace("Session is started");
        }

        public async void SelectNewCluster()
        {
            // The dialog does not autoconnect and shows a cancel button; cancelling returns null
            // and keeps the current cluster and connection.
            var cluster = await SelectCluster(false, true);
            if (cluster != null)
            {
                _currentCluster = cluster;
                await ConnectToCluster();
            }
        }

        private async Task<ClusterInfo> SelectCluster(bool autoconnect, bool showCancel)
        {
            // The dialog view model is disposed once the dialog has closed and discovery has been
            // stopped.
            using (var dialogVm = new ClusterConnectionDialogVm(_clusterDiscovery, showCancel, autoconnect))
            {
                dialogVm.Initialize();
                var selectedCluster = (ClusterInfo)await _dialogService.ShowModal("ClusterConnectionSelectorView", dialogVm, 1);
                // Discovery is stopped after a choice or a cancel, before the result is returned.
                await _clusterDiscovery.Stop();
                return selectedCluster;
            }
        }


        private async Task ConnectToCluster()
        {
            Logger.Trace("Connecting to cluster");

            try
            {
                // The session is built before the communicator is started, so the session's
                // services exist by the time communication begins.
                var communicator = NewConnectionContainer(_currentCluster);
                await StartNewSession();
                communicator.Start();
            }
            catch (Exception e)
            {
                // A failure in either step is not rethrown; it becomes an error status with
                // IsReady false.
                SetError(e);
            }
        }

        public async void Initialize()
        {
            // Runs only while no cluster has been chosen, so calls made after a connection do
            // nothing.
            if (_currentCluster != null)
                return;

            Logger.Trace("Searching for the cluster...");
            ClusterSeacher seacher = new ClusterSeacher(_clusterDiscovery);
            // The automatic search accepts only clusters whose endpoint address is a loopback
            // address.
            var selectedCluster = await seacher.SearchForCluster(
                _configuration.SearchForLocalClusterTimeout,
                x => IPAddress.IsLoopback(x.Endpoint.Address));
            if (selectedCluster == null)
            {
                // If no such cluster answers in time, the user picks one, with autoconnect on.
                selectedCluster = await SelectCluster(true, true);
            }
            _currentCluster = selectedCluster;
            if (_currentCluster == null)
            {
                // With no cluster found or chosen, the whole application shuts down.
                System.Windows.Application.Current.Shutdown();
                return;
            }
            Logger.Trace("Cluster found");
            await ConnectToCluster();
        }

        public void Dispose()
        {
            // The session container is disposed first, then the connection container it was
            // created from.
            _appContainer?.Dispose();
            _connectionContainer?.Dispose();
        }

        private void SetupEventsForwarding(IEventAggregator eventAggregator)
        {
            // Session events handled by the shell are republished on the master aggregator; the
            // opposite direction is the status subscription in the constructor.
            eventAggregator.GetEvent<ShowDialogEvent>().Subscribe(OnShowDialogEvent);
            eventAggregator.GetEvent<ClusterStatusChangedEvent>().Subscribe(OnClusterStatusChanged);
            eventAggregator.GetEvent<MachinesConnectionChangedEvent>().Subscribe(OnMachineConnectionChanged);
        }

        private void OnClusterStatusChanged(ClusterStatusChangedEventArgs obj)
        {
            _masterEventAggregator.GetEvent<ClusterStatusChangedEvent>().Publish(obj);
        }

        private void OnShowDialogEvent(IDialog obj)
        {
            _masterEventAggregator.GetEvent<ShowDialogEvent>().Publish(obj);
        }

        private void OnSystemStatusChanged(SystemStatusChangedEventArgs obj)
        {
            _appContainerEventAggregator?.GetEvent<SystemStatusChangedEvent>().Publish(obj);
        }

        private void OnMachineConnectionChanged(MachinesConnectionChangedEventArgs obj)
        {
            _masterEventAggregator?.GetEvent<MachinesConnectionChangedEvent>().Publish(obj);
        }
    }
}
