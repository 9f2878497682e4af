/*
 * Coordinates camera operations on the cluster: batched parameter edits, device actions, power on
 * and off, device renaming, and the zebra and focus-assist display flags. Update keeps one pending
 * edit context per trigger camera and restarts a one-shot timer. When the timer fires,
 * UpdateParameters opens a session and FlushPendingUpdates saves each pending context and resolves
 * its caller. Cluster status events drive auto-sleep: while capture devices are powered, an
 * inactivity timeout is scheduled that powers the devices off, and it is cancelled when they are
 * not. Operation progress events are republished with infinite progress replaced by 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prirorio;
using Prirorio.Events;
using Prirorio.Model;
using NLog;
using Prism.Events;

namespace Prirorio.Services
{
    public class MachineManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly UserActivityService _userActivityService;
        /// <summary>
        /// Records whether inactivity tracking under the Autosleep name is registered, so repeated
        /// status events do not register it twice; guarded by _autosleepSync.
        /// </summary>
        private bool _autoSleepScheduled;

        private void OnMachineStatusChanged(ClusterStatusChangedEventArgs obj)
        {
            Autosleep();
        }

        private void Autosleep()
        {
            // Cameras count as powered only when a cluster exists and the subsystem reports
            // capture devices powered, so losing the cluster cancels the schedule.
            bool camerasPowered =
                _repository.Manager.Status.General != GeneralState.NoCluster &&
                _repository.Manager.Status.Subsystem.CaptureDevicePowered;

            lock (_autosleepSync)
            {
                if (camerasPowered)
                {
                    if (!_autoSleepScheduled)
                    {
                        try
                        {
                            _userActivityService.TrackInactive(
                                AutoSleepTimerCallback,
                                nameof(Autosleep),
                                _configuration.AutoSleepTimeout);

                            // Set only after TrackInactive succeeds, so a failure is retried on
                            // the next status event.
                            _autoSleepScheduled = true;
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "Failed to schedule autosleep");
                        }
                    }
                }
                else
                {
                    if (_autoSleepScheduled)
                    {
                        try
                        {
                            _userActivityService.StopTracking(nameof(Autosleep));
                            // Left true if StopTracking throws, so cancelling is tried again on
                            // the next status event.
                            _autoSleepScheduled = false;
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "Failed to cancel autosleep");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// async void timer callback: every exception is logged, so none escapes to the caller of
        /// the callback.
        /// </summary>
        private async void AutoSleepTimerCallback()
        {
            try
            {
                using (var connection = await _communicator.Communicate())
                {
                    await connection.PowerOffDevices();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to sleep");
            }
        }

        private readonly object _autosleepSync = new object();

        private readonly IMachineRepository _repository;
        private readonly IClusterCommunicator _communicator;
        private readonly IEventAggregator _eventAggregator;
        private readonly DialogService _dialogService;
        private readonly Prirorio.Model.Configuration _configuration;
        private readonly PreviewManager _previewManager;
        /// <summary>
        /// One-shot timer created disabled and armed by Update.
        /// </summary>
        private readonly Timer _updateParametersTimer;

        /// <summary>
        /// One caller's view of a pending edit. Several UpdateTasks can share one EditContext, and
        /// Tcs resolves to ReferenceObject after the context is saved or faults with the save
        /// error.
        /// </summary>
        private class UpdateTask
        {
            public readonly IMachinesStateEditContext EditContext;
            public object ReferenceObject { get; set; }
            public readonly TaskCompletionSource<object> Tcs = new TaskCompletionSource<object>();

            public UpdateTask(IMachinesStateEditContext editContext)
            {
                EditContext = editContext;
            }
        }

        /// <summary>
        /// Keyed by trigger object; only the latest UpdateTask per key is kept; accessed under
        /// _updateLock.
        /// </summary>
        private readonly Dictionary<object, UpdateTask> _updates = new Dictionary<object, UpdateTask>();
        /// <summary>
        /// An async lock, because FlushPendingUpdates and Update await while holding it.
        /// </summary>
        private readonly AsyncLock _updateLock  = new AsyncLock();

        public MachineManager(
            IMachineRepository repository,
            IClusterCommunicator communicator,
            IEventAggregator eventAggregator,
            DialogService dialogService,
            Prirorio.Model.Configuration configuration,
            PreviewManager previewManager,
            UserActivityService userActivityService)
        {
            _repository = repository;
            _communicator = communicator;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _configuration = configuration;
            _previewManager = previewManager;
            _userActivityService = userActivityService;
            // Passes this as the state object, which the static callback casts back.
            _updateParametersTimer = new Timer(OnUpdateParameters, this, Timeout.Infinite, Timeout.Infinite);

            eventAggregator.GetEvent<OperationProgressChanged>().Subscribe(OnMachineOperationProgressChanged);
            _eventAggregator.GetEvent<ClusterStatusChangedEvent>().Subscribe(OnMachineStatusChanged);
        }

        private void OnMachineOperationProgressChanged(OperationProgressChangedEventArgs obj)
        {
            float progress = _repository.Manager.CurrentOperationProgress;
            // Only infinities are replaced by 0; NaN is passed through unchanged.
            progress = float.IsInfinity(progress) ? 0 : progress;

            _eventAggregator.GetEvent<CurrentOperationProgressChanged>().Publish(new CurrentOperationProgressChangedEventArgs(progress, _repository.Manager.CurrentOperation));
        }

        private static void OnUpdateParameters(object state)
        {
            ((MachineManager)state).UpdateParameters();
        }

        /// <summary>
        /// Takes the pending set under the lock and clears it first, so edits that arrive during
        /// the flush wait for the lock and then start fresh contexts. Updates are saved one after
        /// another. A failure faults only that caller's task, and the loop moves on to the next
        /// update.
        /// </summary>
        public async Task FlushPendingUpdates(ICommunicationSession session)
        {
            using (await _updateLock.Lock())
            {
                var prevUpdates = _updates.Values.ToArray();
                _updates.Clear();

                foreach (var t in prevUpdates)
                {
                    try
                    {
                        await t.EditContext.SaveChanges(session);
                        // Hard-core parameters wait on the cluster until applied; the previews
                        // follow a changed frame buffer.
                        await _repository.ApplyDeferredSettings(session);
                        _previewManager.UpdateStreams();
                        t.Tcs.TrySetResult(t.ReferenceObject);
                    }
                    catch (Exception e)
                    {
                        t.Tcs.TrySetException(e);
                    }
                }
            }
        }

        /// <summary>
        /// If opening the session fails, FlushPendingUpdates never runs and the edits stay pending
        /// until a later Update re-arms the timer.
        /// </summary>
        private async void UpdateParameters()
        {
            try
            {
                using (var connection = await _communicator.Communicate())
                {
                    await FlushPendingUpdates(connection);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to update parameters");
            }
        }

        public async Task ExecuteActionSingle(ICaptureDevice captureDevice, DeviceParameterUpdateId actionId, object value)
        {
            using (var session = await _communicator.Communicate())
            {
                await _repository.ExecuteAction(
                        session,
                        captureDevice,
                        actionId.Id,
                        value);
            }
        }

        /// <summary>
        /// Runs the action on each camera in the same group whose parameter definition the grouping
        /// comparer finds equal, one after another on one session. An exception ends the loop and
        /// skips the remaining cameras.
        /// </summary>
        public async Task ExecuteActionMultiple(ICaptureDevice captureDevice, DeviceParameterUpdateId actionId, object value)
        {
            using (var session = await _communicator.Communicate())
            {
                foreach (var camera in _repository.GetDevices<Camera>().ToArray())
                {
                    if (captureDevice.GroupId == camera.GroupId &&
                        CameraGroupingEqualtityComparer.Instance.Equals(
                            captureDevice.Parameters.Definition,
                            camera.Parameters.Definition))
                    {
                        await _repository.ExecuteAction(
                            session,
                            camera,
                            actionId.Id,
                            value);
                    }
                }
            }
        }

        /// <summary>
        /// Writes every value to each camera that shares the group and an equal definition. Returns
        /// the camera whose Id matches captureDevice, or null; same-group cameras with other
        /// definitions are only logged.
        /// </summary>
        public Task<ICaptureDevice> UpdateBasicMultiple(ICaptureDevice captureDevice, KeyValuePair<DeviceParameterUpdateId, object>[] values)
        {
            return Update(captureDevice, context =>
            {
                Camera selectedCam= null;
                foreach (var camera in context.Devices.OfType<Camera>())
                {
                    if (camera.Id == captureDevice.Id) selectedCam = camera;
                    if (captureDevice.GroupId == camera.GroupId &&
                        CameraGroupingEqualtityComparer.Instance.Equals(
                            captureDevice.Parameters.Definition,
                            camera.Parameters.Definition))
                    {
                        foreach (var item in values)
                        {
                            Logger.Trace($"{camera.Name}: Updating parameter {item.Key.Id} with value {item.Value}");
                            camera.Parameters[item.Key.Id] = item.Value;
                        }
                    }
                    else if(captureDevice.GroupId == camera.GroupId && !CameraGroupingEqualtityComparer.Instance.Equals(
                            captureDevice.Parameters.Definition,
                            camera.Parameters.Definition))
                    {
                        Logger.Trace($"{camera.Name} has the same Id as the reference cam, but different parameters definition ");
                    }
                }

                return selectedCam;
            });
        }

        /// <summary>
        /// Only the camera with a matching Id is changed; if none matches, nothing is written and
        /// null is returned.
        /// </summary>
        public Task<ICaptureDevice> UpdateBasicSingle(ICaptureDevice captureDevice, KeyValuePair<int, object>[] values)
        {
            return Update(captureDevice, context =>
            {
                foreach (var camera in context.Devices.OfType<Camera>())
                {
                    if (camera.Id == captureDevice.Id)
                    {
                        foreach (var item in values)
                        {
                            camera.Parameters[item.Key] = item.Value;
                        }

                        return camera;
                    }
                }

                return null;
            });
        }

        /// <summary>
        /// Coalesces edits per trigger object. A second call for the same key before the flush
        /// reuses the pending edit context, so both edits are saved together, and the earlier
        /// caller is resolved with null. Example: calls A then B for one camera inside the timeout
        /// resolve A with null right after B's edit, and resolve B with its camera after the flush.
        /// </summary>
        private async Task<T> Update<T>(T triggerCamera, Func<IMachinesStateEditContext, T> update)
        {
            UpdateTask prevUpdate;
            UpdateTask updateTask;

            using (await _updateLock.Lock())
            {
                if (_updates.TryGetValue(triggerCamera, out prevUpdate))
                {
                    updateTask = new UpdateTask(prevUpdate.EditContext);
                }
                else
                {
                    updateTask = new UpdateTask(await _repository.EditConfiguration());
                }

                updateTask.ReferenceObject = update(updateTask.EditContext);

                // Replaced only once the edit applied, so a failed edit leaves the previous caller
                // pending and it still gets its result.
                _updates[triggerCamera] = updateTask;
            }

            // Each call restarts the one-shot timer, so the flush runs one timeout after the last
            // edit, not after the first.
            _updateParametersTimer.Change(_configuration.CameraParametersUpdateTimeout, Timeout.Infinite);

            prevUpdate?.Tcs.TrySetResult(null);
            // The task's object result is cast back to T; a coalesced earlier caller receives null
            // here.
            return (T)await updateTask.Tcs.Task;
        }

        /// <summary>
        /// Zebra and focus assist exclude each other: turning zebra on clears focus assist on every
        /// camera, while turning it off leaves focus assist as it is.
        /// </summary>
        public async Task SetZebra(bool value)
        {
            var context = await _repository.EditConfiguration();
            foreach (var camera in context.Devices.OfType<Camera>())
            {
                camera.ShowZebra = value;
                if (value)
                {
                    camera.FocusAssist = false;
                }
            }
            // Saves through SaveLocalChangesOnly, with no cluster session opened.
            context.SaveLocalChangesOnly();
        }

        /// <summary>
        /// Mirror of SetZebra: turning focus assist on clears zebra on every camera.
        /// </summary>
        public async Task SetFocusAssist(bool value)
        {
            var context = await _repository.EditConfiguration();
            foreach (var camera in context.Devices.OfType<Camera>())
            {
                camera.FocusAssist = value;
                if (value)
                {
                    camera.ShowZebra = false;
                }
            }
            context.SaveLocalChangesOnly();
        }

        /// <summary>
        /// All steps share one session in this order: stop the preview, power on under progress
        /// tracking, synchronize hardware parameters, then start capturing frames.
        /// </summary>
        public async Task PowerOnCameras()
        {
            using (var connection = await _communicator.Communicate())
            {
                await _previewManager.StopPreview(connection);
                using (_repository.TrackProgress(OperationCode.PoweringOn))
                {
                    await connection.PowerOnDevices();
                }

                await _repository.SynchronizeMachineHwParameters(connection);
                await connection.StartCapturingFrames();
            }
        }

        /// <summary>
        /// Opens a configuration session first, then returns without any action when no cluster
        /// exists.
        /// </summary>
        public async Task PowerOffCameras()
        {
            using (var connection = await _communicator.ConfigCommunicate())
            {
                if (_repository.Manager.Status.General == GeneralState.NoCluster)
                {
                    return;
                }

                using (_repository.TrackProgress(OperationCode.PoweringOff))
                {
                    await connection.PowerOffDevices();
                }
            }
        }

        /// <summary>
        /// Sends a one-entry info pack built from the device's current model info, name and
        /// position.
        /// </summary>
        public async Task ChangeDeviceName(ICaptureDevice device)
        {
            using (var connection = await _communicator.ConfigCommunicate())
            {
                var pack = new DeviceInfoPack
                {
                    DeviceInfos = new []
                    {
                        new CaptureDeviceInfo(device.Id)
                        {
                            ModelInfo = device.ModelInfo,
                            Name = device.Name,
                            Position = device.Position
                        }
                }};
                await connection.SetDeviceInfo(pack);
            }
        }
    }
}
