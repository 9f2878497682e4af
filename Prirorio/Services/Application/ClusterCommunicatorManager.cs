/*
 * Puts a replaceable inner cluster communicator behind one stable object: its events are re-raised
 * with this object as sender, and data events are let through only after a session has been set
 * up. Online status or connectivity events move a private state from NotInitialized to Pending and
 * run one initialization. That initialization opens a session, calls StartNewSession and
 * ConfigureSession on the application service, and publishes the session through a completed task
 * source; offline events move an Initialized state back. Communicate and ConfigCommunicate both
 * take an async lock and hand its token to a Connection wrapper, so the lock stays held until the
 * caller disposes the wrapper. The same lock serializes communicator swaps and initialization,
 * while a plain monitor guards the short swaps of state and task source.
 */
using System;
using System.Threading.Tasks;
using Prirorio.Model;
using NLog;

namespace Prirorio.Services.Application
{
    class ClusterCommunicatorManager : IClusterCommunicator, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null until SetCommunicator runs; Start, SuspendReceive, ConfigCommunicate and the
        /// pass-through calls dereference it, so they need a communicator set first.
        /// </summary>
        private IClusterCommunicator _clusterCommunicator;
        private readonly ApplicationService _applicationService;
        /// <summary>
        /// Moves to Pending in InitializeCluster and to Initialized after a configured session. It
        /// goes back to NotInitialized on failure, on an offline event or on a communicator swap,
        /// which keeps a burst of status events from starting more than one initialization.
        /// </summary>
        private InitializationState _initializationState;
        /// <summary>
        /// Async lock held across awaits: during a communicator swap, for the whole initialization
        /// sequence, and for the life of every Connection handed out. These run one at a time, so a
        /// new initialization waits until open connections are disposed.
        /// </summary>
        private readonly AsyncLock _clusterSync = new AsyncLock();
        /// <summary>
        /// Gate for the forwarded data events; set once the session is published and cleared on
        /// reset, failure or swap, so events arriving without a configured session are dropped, not
        /// queued.
        /// </summary>
        private bool _allowEvents;
        /// <summary>
        /// Plain monitor for the short swaps of state and task source; a C# lock block cannot
        /// contain an await, which is why the async _clusterSync is kept separately for the long
        /// sections.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Source of the task that Communicate awaits. Each state change installs a fresh source
        /// that is completed at once (faulted, cancelled or holding the session), so Communicate
        /// reports the outcome of the last transition without waiting on it.
        /// </summary>
        private TaskCompletionSource<ICommunicationSession> _waitForClusterTask = new TaskCompletionSource<ICommunicationSession>();

        /// <summary>
        /// Taken from the inner communicator each time SetCommunicator swaps one in.
        /// </summary>
        public Prism.Events.IEventAggregator PlaybackEventsSink
        {
            get;
            set;
        }

        public event EventHandler<ClusterConnectivityChangedEventArgs> ClusterConnectivityChanged;

        public event EventHandler<DataStreamConnectionInfo> DataStreamConnectivityChanged;

        public event EventHandler<MachineMetricsReceivedEventArgs> MachineMetricsReceived;

        public event EventHandler<ClusterStatusReceivedEventArgs> ClusterStatusReceived;

        public event EventHandler<TelemetryReceivedEventArgs> TelemetryReceived;

        public event EventHandler<MachineOperationProgressChangedEventArgs> CurrentOperationProgressChanged;

        public event EventHandler<ClusterError> AsyncError;

        public event EventHandler<Events.DeviceSettingsUpdatedEventArgs> SettingsUpdated;

        /// <summary>
        /// Passes straight to whichever inner communicator is current; the value is not stored
        /// here, so a swap does not carry it over.
        /// </summary>
        public bool SuspendReceive
        {
            get { return _clusterCommunicator.SuspendReceive; }
            set { _clusterCommunicator.SuspendReceive = value; }
        }

        public ClusterCommunicatorManager(ApplicationService applicationService)
        {
            _applicationService = applicationService;
            // Faulted from the start, so a Communicate call made before the first initialization
            // fails with "Connection is not ready" as soon as it gets the lock.
            _waitForClusterTask.SetException(new Exception("Connection is not ready"));
        }

        /// <summary>
        /// Must name the same handlers as UnsubscribeFromEvents; a handler left attached would keep
        /// a replaced communicator raising into this object after a swap.
        /// </summary>
        private void SubscribeToEvents()
        {
            _clusterCommunicator.ClusterConnectivityChanged += ClusterCommunicatorOnClusterConnectivityChanged;
            _clusterCommunicator.ClusterStatusReceived += ClusterCommunicatorOnClusterStatusReceived;
            _clusterCommunicator.CurrentOperationProgressChanged += ClusterCommunicatorOnCurrentOperationProgressChanged;
            _clusterCommunicator.AsyncError += ClusterCommunicatorOnAsyncError;
            _clusterCommunicator.MachineMetricsReceived += ClusterCommunicatorOnMachineMetricsReceived;
            _clusterCommunicator.TelemetryReceived += ClusterCommunicatorOnTelemetryReceived;
            _clusterCommunicator.SettingsUpdated += ClusterCommunicatorOnSettingsUpdated;
            _clusterCommunicator.DataStreamConnectivityChanged += ClusterCommunicatorOnDataStreamConnectivityChanged;
        }


        private void UnsubscribeFromEvents()
        {
            _clusterCommunicator.ClusterConnectivityChanged -= ClusterCommunicatorOnClusterConnectivityChanged;
            _clusterCommunicator.ClusterStatusReceived -= ClusterCommunicatorOnClusterStatusReceived;
            _clusterCommunicator.CurrentOperationProgressChanged -= ClusterCommunicatorOnCurrentOperationProgressChanged;
            _clusterCommunicator.AsyncError -= ClusterCommunicatorOnAsyncError;
            _clusterCommunicator.MachineMetricsReceived -= ClusterCommunicatorOnMachineMetricsReceived;
            _clusterCommunicator.TelemetryReceived -= ClusterCommunicatorOnTelemetryReceived;
            _clusterCommunicator.SettingsUpdated -= ClusterCommunicatorOnSettingsUpdated;
            _clusterCommunicator.DataStreamConnectivityChanged -= ClusterCommunicatorOnDataStreamConnectivityChanged;
        }

        /// <summary>
        /// As async void it can return to the caller before the swap is done. The swap itself
        /// happens once _clusterSync is free, which waits for a running initialization or an
        /// undisposed Connection to finish.
        /// </summary>
        public async void SetCommunicator(IClusterCommunicator communicator)
        {
            TaskCompletionSource<ICommunicationSession> completionSource;
            using (await _clusterSync.Lock())
            {
                lock (_sync)
                {
                    if (_clusterCommunicator != null)
                    {
                        // Detaches from the outgoing communicator before the field is replaced,
                        // since UnsubscribeFromEvents works on the field.
                        UnsubscribeFromEvents();
                    }
                    // A cancelled source makes Communicate after the swap throw a cancellation
                    // until the new communicator's first online event completes an initialization.
                    completionSource = _waitForClusterTask;
                    _waitForClusterTask = new TaskCompletionSource<ICommunicationSession>();
                    _waitForClusterTask.SetCanceled();
                    // The new communicator's first online status initializes again, and its events
                    // stay gated until then.
                    if (_initializationState == InitializationState.Initialized)
                    {
                        _initializationState = InitializationState.NotInitialized;
                    }
                    _allowEvents = false;
                    _clusterCommunicator = communicator;
                    SubscribeToEvents();
                    PlaybackEventsSink = _clusterCommunicator.PlaybackEventsSink;

                }
            }

            // Done outside both locks; TrySetCanceled is used because the previous source was
            // completed when it was installed, so a plain SetCanceled would throw.
            completionSource.TrySetCanceled();
            _applicationService.ResetReady();
        }

        /// <summary>
        /// The data event handlers below drop events while _allowEvents is false and otherwise
        /// re-raise them with this object as sender, so subscribers do not see which inner
        /// communicator raised them.
        /// </summary>
        private void ClusterCommunicatorOnSettingsUpdated(object sender, Events.DeviceSettingsUpdatedEventArgs e)
        {
            if (_allowEvents)
            {
                SettingsUpdated?.Invoke(this, e);
            }
        }

        private void ClusterCommunicatorOnTelemetryReceived(object sender, TelemetryReceivedEventArgs e)
        {
            if (_allowEvents)
            {
                TelemetryReceived?.Invoke(this, e);
            }
        }

        private void ClusterCommunicatorOnMachineMetricsReceived(object sender, MachineMetricsReceivedEventArgs e)
        {
            if (_allowEvents)
            {
                MachineMetricsReceived?.Invoke(this, e);
            }
        }

        private void ClusterCommunicatorOnAsyncError(object sender, ClusterError e)
        {
            if (_allowEvents)
            {
                AsyncError?.Invoke(this, e);
            }
        }

        private void ClusterCommunicatorOnCurrentOperationProgressChanged(object sender, MachineOperationProgressChangedEventArgs e)
        {
            if (_allowEvents)
            {
                CurrentOperationProgressChanged?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Any status other than Offline starts an initialization, which InitializeCluster ignores
        /// unless the state is NotInitialized; Offline resets only an Initialized state. For
        /// example, Offline during Pending changes nothing and the running initialization still
        /// completes. The status itself is forwarded whatever _allowEvents holds.
        /// </summary>
        private void ClusterCommunicatorOnClusterStatusReceived(object sender, ClusterStatusReceivedEventArgs e)
        {
            if (e.Status.ManagerStatus.General == GeneralState.Offline)
            {
                ResetClusterInitialization();
            }
            else
            {
                InitializeCluster();
            }
            ClusterStatusReceived?.Invoke(this, e);
        }

        /// <summary>
        /// Same state handling as the status handler, keyed on IsConnected; the connectivity event
        /// is also forwarded ungated.
        /// </summary>
        private void ClusterCommunicatorOnClusterConnectivityChanged(object sender, ClusterConnectivityChangedEventArgs e)
        {
            if (!e.IsConnected)
            {
                ResetClusterInitialization();
            }
            else
            {
                InitializeCluster();
            }
            ClusterConnectivityChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Forwarded ungated, and it leaves the initialization state alone.
        /// </summary>
        private void ClusterCommunicatorOnDataStreamConnectivityChanged(object sender, DataStreamConnectionInfo dataStreamConnectionInfo)
        {
            DataStreamConnectivityChanged?.Invoke(this, dataStreamConnectionInfo);
        }

        /// <summary>
        /// Claims Pending under _sync so that only the first of several online events starts work.
        /// For three online statuses in a row from NotInitialized, the first moves to Pending and
        /// starts InitializeClusterAsync, and the other two return here.
        /// </summary>
        private void InitializeCluster()
        {
            lock (_sync)
            {
                if (_initializationState != InitializationState.NotInitialized)
                {
                    return;
                }

                _initializationState = InitializationState.Pending;
            }

            // Not awaited; InitializeClusterAsync is async void and catches errors from the
            // sequence itself, so the event handler goes on to forward its event.
            InitializeClusterAsync();
        }

        /// <summary>
        /// Runs the whole sequence while holding _clusterSync, so Communicate callers and
        /// communicator swaps wait until the session is published and configured or the attempt has
        /// failed.
        /// </summary>
        private async void InitializeClusterAsync()
        {
            using (await _clusterSync.Lock())
            {
                try
                {
                    Logger.Debug("Starting new session sequence...");
                    // Clears the application error before trying again; the catch below sets it on
                    // failure.
                    _applicationService.ResetError();
                    // The inner communicator's session is used directly, not wrapped in a
                    // Connection, as this method already holds _clusterSync.
                    var connection = await _clusterCommunicator.Communicate();
                    var isValid = false;

                    if (!isValid)
                    {
                        await _applicationService.StartNewSession();
                    }

                    // Publishes the session: Communicate callers waiting on the lock receive it
                    // once this method releases _clusterSync.
                    TaskCompletionSource<ICommunicationSession> completionSource;
                    lock (_sync)
                    {
                        completionSource = _waitForClusterTask;
                        _waitForClusterTask = new TaskCompletionSource<ICommunicationSession>();
                        _waitForClusterTask.SetResult(connection);
                    }

                    if (!isValid)
                    {
                        completionSource.TrySetCanceled();
                    }
                    else
                    {
                        completionSource.TrySetResult(connection);
                    }

                    Logger.Debug("Configurting the session");
                    // Events are opened before ConfigureSession is awaited, so events raised while
                    // the session is being configured are already forwarded.
                    _allowEvents = true;
                    await _applicationService.ConfigureSession(connection);
                    Logger.Debug("New session created and configured");
                    // Initialized is set only after configuration, and ResetClusterInitialization
                    // returns unless the state is Initialized, so an offline event during this
                    // sequence does not reset it.
                    _initializationState = InitializationState.Initialized;
                }
                catch (Exception e)
                {
                    // On failure the new source holds the same exception, so a later Communicate
                    // rethrows it; the state goes back to NotInitialized so the next online event
                    // retries.
                    TaskCompletionSource<ICommunicationSession> completionSource;
                    lock (_sync)
                    {
                        completionSource = _waitForClusterTask;
                        _waitForClusterTask = new TaskCompletionSource<ICommunicationSession>();
                        _waitForClusterTask.SetException(e);
                    }

                    completionSource.TrySetException(e);
                    _initializationState = InitializationState.NotInitialized;
                    _allowEvents = false;
                    _applicationService.SetError(e);
                }
            }
        }

        /// <summary>
        /// Acts only from Initialized; in NotInitialized or Pending it returns at once, leaving a
        /// running initialization to finish.
        /// </summary>
        private void ResetClusterInitialization()
        {
            TaskCompletionSource<ICommunicationSession> completionSource;
            lock (_sync)
            {
                if (_initializationState != InitializationState.Initialized)
                {
                    return;
                }

                _initializationState = InitializationState.NotInitialized;
                _allowEvents = false;

                Logger.Debug("Cluster connection invalidated");

                // Installs a faulted source so Communicate fails with "Connection is not ready"
                // until a new initialization succeeds.
                completionSource = _waitForClusterTask;
                _waitForClusterTask = new TaskCompletionSource<ICommunicationSession>();
                _waitForClusterTask.SetException(new Exception("Connection is not ready"));
            }

            // Outside the monitor; TrySetException because the previous source was already
            // completed when installed.
            completionSource.TrySetException(new Exception("Connection is not ready"));
            _applicationService.ResetReady();
        }

        /// <summary>
        /// Needs a communicator set by SetCommunicator, as it calls the field directly.
        /// </summary>
        public void Start()
        {
            _clusterCommunicator.Start();
        }

        /// <summary>
        /// Ties a session to the _clusterSync token taken for it; every member forwards unchanged
        /// to the wrapped session, and the lock stays held until Dispose.
        /// </summary>
        class Connection : ICommunicationSession
        {
            private readonly ICommunicationSession _session;

            private readonly IDisposable _token;

            public Connection(ICommunicationSession session, IDisposable token)
            {
                _session = session;
                _token = token;
            }

            /// <summary>
            /// The finally releases the token even if disposing the session throws; a token never
            /// released would leave _clusterSync held, blocking later Communicate calls,
            /// initializations and swaps.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    _session.Dispose();
                }
                finally
                {
                    _token.Dispose();
                }
            }

            public Task<ClusterConfiguration> GetConfiguration()
            {
                return _session.GetConfiguration();
            }

            public Task<ClusterStatus> QueryStatus()
            {
                return _session.QueryStatus();
            }

            public Task<string> GetGeneralStoragePath()
            {
                return _session.GetGeneralStoragePath();
            }

            public Task<DeviceParametersInfo[]> ChangeDeviceParameters(DeviceParametersGroup[] groups, IDeviceParameterDefinitionResolver definitionResolver)
            {
                return _session.ChangeDeviceParameters(groups, definitionResolver);
            }

            public Task<DeviceParametersInfo[]> ExecuteAction(ICaptureDevice captureDevice, int actionId, object value, IDeviceParameterDefinitionResolver definitionResolver)
            {
                return _session.ExecuteAction(captureDevice, actionId, value, definitionResolver);
            }

            public Task<DeviceParametersInfo[]> LoadDeviceSettings(Type deviceType, IDeviceParameterDefinitionResolver resolver)
            {
                return _session.LoadDeviceSettings(deviceType, resolver);
            }

            public Task<DeviceParametersInfo[]> ApplyDefferedParameters(Type deviceType, IDeviceParameterDefinitionResolver definitionResolver)
            {
                return _session.ApplyDefferedParameters(deviceType, definitionResolver);
            }

            public Task SaveDeviceSettings(Type deviceType, string name)
            {
                return _session.SaveDeviceSettings(deviceType, name);
            }

            public Task LoadDeviceSettings(Type deviceType, string name)
            {
                return _session.LoadDeviceSettings(deviceType, name);
            }

            public Task DeleteDeviceSettings(Type deviceType, string name)
            {
                return _session.DeleteDeviceSettings(deviceType, name);
            }

            public Task<string[]> ListStoredSettings(Type deviceType)
            {
                return _session.ListStoredSettings(deviceType);
            }

            public Task<DeviceInfoPack> GetDeviceInfo()
            {
                return _session.GetDeviceInfo();
            }

            public Task SetDeviceInfo(DeviceInfoPack pack)
            {
                return _session.SetDeviceInfo(pack);
            }

            public Task<ulong> StartPreview(ICaptureDevice device, ulong streamId, uint caps, object streamParameters)
            {
                return _session.StartPreview(device, streamId, caps, streamParameters);
            }

            public Task SetStreamParameters(ICaptureDevice device, object streamParameters)
            {
                return _session.SetStreamParameters(device, streamParameters);
            }

            public Task StopPreview(ICaptureDevice device)
            {
                return _session.StopPreview(device);
            }

            public Task<string[]> GetDirectoryList(string path)
            {
                return _session.GetDirectoryList(path);
            }

            public Task DeleteMedia(MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId)
            {
                return _session.DeleteMedia(location, volumeId, recordId, sceneId);
            }

            public Task<MediaList> EnumerateMedia(MediaLocation location, Guid? recordId, Guid? sceneId)
            {
                return _session.EnumerateMedia(location, recordId, sceneId);
            }

            public Task ChangeSpeed(DeviceId deviceId, ulong streamingId, ulong stepTime, int frameDelay)
            {
                return _session.ChangeSpeed(deviceId, streamingId, stepTime, frameDelay);
            }

            public Task StopPlayback(DeviceId deviceId, ulong streamId)
            {
                return _session.StopPlayback(deviceId, streamId);
            }

            public Task CloseMedia()
            {
                return _session.CloseMedia();
            }

            public Task OpenMedia(Scene scene)
            {
                return _session.OpenMedia(scene);
            }

            public Task UpdateNotes(Scene scene, string notes)
            {
                return _session.UpdateNotes(scene, notes);
            }

            public Task RenameRecord(MediaLocation location, Guid volumeId, Guid recordId, string newName)
            {
                return _session.RenameRecord(location, volumeId, recordId, newName);
            }

            public Task RenameScene(MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId, string newName)
            {
                return _session.RenameScene(location, volumeId, recordId, sceneId, newName);
            }

            public Task<DeviceRecordingMetadata[]> GetMediaExtInfo(MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId)
            {
                return _session.GetMediaExtInfo(location, volumeId, recordId, sceneId);
            }

            public Task SetLtsStoragePath(string path)
            {
                return _session.SetLtsStoragePath(path);
            }

            public Task Play(DeviceId deviceId, ulong streamingId, ulong startingFrame, ulong endingFrame, ulong stepTime, int frameDelay, PlaybackFlags playbackFlags, object streamParameters)
            {
                return _session.Play(deviceId, streamingId, startingFrame, endingFrame, stepTime, frameDelay, playbackFlags, streamParameters);
            }

            public Task PowerOnDevices()
            {
                return _session.PowerOnDevices();
            }

            public Task PowerOffDevices()
            {
                return _session.PowerOffDevices();
            }

            public Task StartCapturingFrames()
            {
                return _session.StartCapturingFrames();
            }

            public Task StopCapturingFrames()
            {
                return _session.StopCapturingFrames();
            }

            public Task SetRecordingParameters(AcquisitionMode acqMode, Compression compression, MediaContainerFormat container, RecordingMode recordingMode, float totalTime, float postRollTime, bool motionDetection, float motionSensitivity, uint photoBurstFrameCount)
            {
                return _session.SetRecordingParameters(acqMode, compression, container, recordingMode, totalTime, postRollTime, motionDetection, motionSensitivity, photoBurstFrameCount);
            }

            public Task StartRecording(string volumeName, string recordName, string sceneName, Guid volumeId, Guid recordId, Guid sceneId)
            {
                return _session.StartRecording(volumeName, recordName, sceneName, volumeId, recordId, sceneId);
            }

            public Task StopRecording()
            {
                return _session.StopRecording();
            }

            public Task TriggerRecording()
            {
                return _session.TriggerRecording();
            }

            public Task CalibrateMotionDetection()
            {
                return _session.CalibrateMotionDetection();
            }

            public Task StartMove(Scene scene)
            {
                return _session.StartMove(scene);
            }

            public Task StopBackup()
            {
                return _session.StopBackup();
            }

            public Task StartExport(Scene scene, string destPath, IDeviceMetadata[] captureDevices, ulong start, ulong end, uint flags, System.Collections.Generic.Dictionary<Type, object> exportSettings)
            {
                return _session.StartExport(scene, destPath, captureDevices, start, end, flags, exportSettings);
            }

            public Task StopExport()
            {
                return _session.StopExport();
            }

            public Task StartProcessing(Scene scene, string path, ulong start, ulong end, int flags, object settings)
            {
                return _session.StartProcessing(scene, path, start, end, flags, settings);
            }

            public Task StopProcessing()
            {
                return _session.StopProcessing();
            }

            public Task<SystemConfiguration> GetConfig()
            {
                return _session.GetConfig();
            }

            public Task UploadConfig(SystemConfiguration configuration)
            {
                return _session.UploadConfig(configuration);
            }

            /// <summary>
            /// Forwards like the rest; the wrapper's lock is released only by Dispose, not by this
            /// call.
            /// </summary>
            public Task Quit()
            {
                return _session.Quit();
            }

            public Task<MachineLog[]> GetLogs()
            {
                return _session.GetLogs();
            }
        }

        /// <summary>
        /// Takes the lock before reading the task so it sees the result of any initialization or
        /// swap that was holding it. The task is already completed, so the await returns the
        /// session or throws: a cancellation after a swap, or the stored exception after a failure
        /// or reset.
        /// </summary>
        public async Task<ICommunicationSession> Communicate()
        {
            var token = await _clusterSync.Lock();
            Task<ICommunicationSession> clusterSession;

            lock (_sync)
            {
                clusterSession = _waitForClusterTask.Task;
            }

            // On success the token's ownership moves into the Connection; on any failure it is
            // disposed here so the lock is not left held.
            try
            {
                return new Connection(await clusterSession, token);
            }
            catch
            {
                token.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Does not use the published task: it asks the current inner communicator for a session,
        /// so it does not depend on an initialization having succeeded, but it still waits for and
        /// holds _clusterSync like Communicate.
        /// </summary>
        public async Task<ICommunicationSession> ConfigCommunicate()
        {
            var token = await _clusterSync.Lock();
            try
            {
                return new Connection(await _clusterCommunicator.Communicate(), token);
            }
            catch
            {
                token.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Passes through without taking _clusterSync, so it can run while a Connection is open;
        /// QuitSoftwareCluster below does the same.
        /// </summary>
        public Task RestartMachine(MachineId machineId, bool hardReset)
        {
            return _clusterCommunicator.RestartMachine(machineId, hardReset);
        }

        public Task QuitSoftwareCluster()
        {
            return _clusterCommunicator.QuitSoftwareCluster();
        }

        /// <summary>
        /// The cast is taken before the null check; "as" on a null reference yields null, so
        /// Dispose does nothing on a manager that never got a communicator.
        /// </summary>
        public void Dispose()
        {
            var dispose = _clusterCommunicator as IDisposable;
            if (_clusterCommunicator != null)
            {
                UnsubscribeFromEvents();
            }
            dispose?.Dispose();
        }

        /// <summary>
        /// Pending marks that InitializeClusterAsync has been started and not yet finished; the
        /// other two states are described at _initializationState.
        /// </summary>
        private enum InitializationState
        {
            NotInitialized,
            Pending,
            Initialized
        }
    }
}
