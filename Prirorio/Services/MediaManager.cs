/*
 * Runs scene moves and copies, handles remote delete requests, and publishes progress and reload
 * events through the event aggregator. Each Start call builds processing items, and ProcessItem
 * works through them in order. For each item it starts or joins a long-running MoveTask and waits
 * for it. On a Move it then verifies the copy in General storage and deletes the Embedded
 * original, and it reloads storage after every item. IsProcessing, _currentScene and
 * _stopProcessing are shared by the processing loop, Abort, Load and the cluster-initialization
 * handler.
 */
namespace Prirorio.Services
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Annotations;
    using Application;
    using Events;
    using Model;
    using NLog;
    using Prism.Events;
    using RemoteControl;
    using RemoteControl.Requests;

    public class MediaManager : IInitializable, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        [NotNull]
        private readonly IEventAggregator _eventAggregator;
        [NotNull]
        private readonly IClusterCommunicator _communicator;
        [NotNull]
        private readonly StorageManager _storageManager;
        [NotNull]
        private readonly IMachineRepository _machineRepository;
        [NotNull]
        private readonly LongRunningTaskManager _longRunningTaskManager;

        /// <summary>
        /// Holds the remote request registrations made in ConfigureRmtAccess; Dispose releases
        /// them.
        /// </summary>
        private readonly RmtRequestSubscriber _rmtSubscriber;

        private class SceneStub : Scene
        {
            public readonly ILongRunningTaskContainer TrackingContainer;

            public SceneStub(
                [CanBeNull] ILongRunningTaskContainer container, 
                Guid sceneId, 
                [NotNull] Recording recording,
                [NotNull] string sceneName, 
                DateTime date, 
                TimeSpan duration)
                : base(sceneId, recording, sceneName, date, duration)
            {
                TrackingContainer = container;
            }

        }

        /// <summary>
        /// Abort sets this and each StartInternal clears it. The processing loop checks it after
        /// each item's task finishes; when it is set, the loop stops before that item's Move
        /// verification and reload.
        /// </summary>
        bool _stopProcessing;

        /// <summary>
        /// One unit of work for ProcessItem. A null TrackingContainer makes the loop start a new
        /// MoveTask for the scene. A non-null one is a task that is already running, and the loop
        /// only waits on it.
        /// </summary>
        private class ProcessingItem
        {
            public readonly ILongRunningTaskContainer TrackingContainer;
            public readonly Scene Scene;
            public readonly MediaProcessingAction Action;

            public ProcessingItem([CanBeNull] ILongRunningTaskContainer container, [NotNull] Scene scene, MediaProcessingAction action)
            {
                Scene = scene;
                Action = action;
                TrackingContainer = container;
            }
        }


        /// <summary>
        /// True from the start of ProcessItem until its finally block runs; Load returns false
        /// while it is set.
        /// </summary>
        public bool IsProcessing { get; private set; }

        /// <summary>
        /// The item being processed, or null when idle. OnClusterInitialized uses a non-null value
        /// to detect that processing was cut off and publishes a completion for it.
        /// </summary>
        ProcessingItem _currentScene;

        public MediaManager(
            IEventAggregator eventAggregator, 
            IClusterCommunicator communicator, 
            IClusterEventsService cluterEventsService, 
            StorageManager storageManager, 
            IMachineRepository machineRepository, 
            LongRunningTaskManager longRunningTaskManager, 
            RmtRequestSubscriber rmtSubscriber)
        {
            _eventAggregator = eventAggregator;
            _communicator = communicator;
            _storageManager = storageManager;
            _machineRepository = machineRepository;
            _longRunningTaskManager = longRunningTaskManager;
            _rmtSubscriber = rmtSubscriber;

            cluterEventsService.SubscribeForClusterInitialization(OnClusterInitialized, 1);
            ConfigureRmtAccess();
        }

        private void ConfigureRmtAccess()
        {
            // Both handlers always return a null result; they report failures through the reporter
            // rather than throwing.
            _rmtSubscriber.RegisterRequest((DeleteStorageSceneRequest request, IRmtRequestReporter reporter) =>
            {
                return DeleteStorageScene(reporter, request);
            });

            _rmtSubscriber.RegisterRequest((DeleteStorageRecordingRequest request, IRmtRequestReporter reporter) =>
            {
                return DeleteStorageRecording(reporter, request);
            });
        }


        /// <summary>
        /// When the machine manager reports Operational, a long-running task is tracked with a
        /// scene-less MoveTask and passed to Start. The item uses a Copy action and a scene whose
        /// SceneId is Guid.Empty, so the loop only waits and reloads and never runs the Move
        /// verification. Start is not awaited, so this handler returns a completed task at once
        /// while processing continues.
        /// </summary>
        private Task OnClusterInitialized([CanBeNull] ICommunicationSession session)
        {
            if (_machineRepository.Manager.Status.General == GeneralState.Operational)
            {
                _longRunningTaskManager.TryTrackLongRunningTask(new MoveTask(_eventAggregator, _machineRepository),
                    out var tracking);

                Start(new[]
                {
                    new ProcessingItem(tracking,
                        new Scene(Guid.Empty, new Recording(MediaLocation.General, null, Guid.Empty,"Unknown",DateTime.Now), "Unknown", DateTime.Now, TimeSpan.Zero), MediaProcessingAction.Copy)
                });
            }
            else if (_currentScene != null)
            {
                // The machine is not operational while an item was in flight, so the item is
                // dropped. A completion is published with IsCancelled false and notifications not
                // suppressed.
                _currentScene = null;
                _eventAggregator.GetEvent<MediaManagerProcessingCompletedEvent>()
                    .Publish(new MediaManagerProcessingCompletedEventArgs(false, false));
            }

            return Task.FromResult<object>(null);
        }

        private async Task<object> DeleteStorageScene(
            [NotNull] IRmtRequestReporter reporter,
            [NotNull] DeleteStorageSceneRequest request)
        {
            var location = request.Location.ToMediaLocation();
            // A null scene ends the request with no further report from this method.
            var scene = await _storageManager.FindSceneForRequest(request, reporter, location);

            if (scene == null)
            {
                return null;
            }

            try
            {
                await Delete(location, scene);
            }
            catch (Exception ex)
            {
                // Delete failures are reported with the exception message and are not rethrown.
                reporter.Report("Failed to delete scene", ex.Message);
            }

            return null;
        }

        private async Task<object> DeleteStorageRecording(
            [NotNull] IRmtRequestReporter reporter,
            [NotNull] DeleteStorageRecordingRequest request)
        {
            var location = request.Location.ToMediaLocation();
            var storage = await _storageManager.GetStorage(location);

            Recording recording = null;

            // A non-empty RecordingId takes priority; the name is used only when the id is
            // Guid.Empty.
            if (request.RecordingId != Guid.Empty)
            {
                recording = storage.FindRecording(request.RecordingId);

                if (recording == null)
                {
                    reporter.Report($"Unable to find recording with guid: {request.RecordingId}","");
                    return null;
                }
            }
            else
            {
                recording = storage.FindRecording(request.RecordingName);

                if (recording == null)
                {
                    reporter.Report($"Unable to find recording \"{request.RecordingName}\"", "");
                    return null;
                }
            }

            try
            {
                await Delete(location, recording);
            }
            catch (Exception ex)
            {
                reporter.Report("Failed to delete recording", ex.Message);
            }
            
            return null;
        }



        /// <summary>
        /// Processes items strictly one after another. The first item that fails is logged and gets
        /// a completion carrying the exception, and the method returns, so later items never start.
        /// If no item fails, one completion is published after the loop, with IsCancelled equal to
        /// _stopProcessing. The finally block clears IsProcessing and _currentScene, then publishes
        /// a reload with General and Embedded storage.
        /// </summary>
        private async Task ProcessItem(ProcessingItem[] items, bool suppressNotifications)
        {
            IsProcessing = true;
            try
            {
                foreach (var item in items)
                {
                    _eventAggregator.GetEvent<MediaManagerProcessingStarted>()
                        .Publish(new MediaManagerProcessingStartedEventArgs(item.Scene));

                    _currentScene = item;
                    try
                    {
                        if (item.TrackingContainer == null)
                        {
                            ILongRunningTaskContainer taskContainer;
                            // The connection is held only to close media and start the task; it is
                            // disposed before the wait, which can be long.
                            using (var connection = await _communicator.Communicate())
                            {
                                await _storageManager.CloseMedia(connection);
                                taskContainer = await _longRunningTaskManager.StartLongRunningTask(
                                    new MoveTask(_eventAggregator, _machineRepository, item.Scene), connection);
                            }

                            await taskContainer.WaitForCompletion();
                        }
                        else
                        {
                            await item.TrackingContainer.WaitForCompletion();
                        }

                        // This check comes after the wait, so an Abort that stopped the task ends
                        // the loop here. The completion published after the loop then has
                        // IsCancelled true.
                        if (_stopProcessing)
                        {
                            break;
                        }

                        // Only a Move of a scene with a non-empty SceneId deletes the source, and
                        // only after the copy is found in General storage undamaged. Otherwise the
                        // thrown exception leaves the Embedded scene in place and ends the run
                        // with an error completion.
                        if (item.Scene.SceneId != Guid.Empty && item.Action == MediaProcessingAction.Move)
                        {
                            var ltsStorage = await _storageManager.GetStorage(MediaLocation.General);
                            var copiedScene = ltsStorage.FindScene(item.Scene.SceneId);
                            if (copiedScene == null || copiedScene.IsDamaged)
                            {
                                throw new Exception("Scene was not moved to General Storage correctly");
                            }
                            await _storageManager.DeleteScene(MediaLocation.Embedded, item.Scene, true);
                        }

                        // Reload runs after every successful item, for Copy as well as Move.
                        await _storageManager.Reload();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, $"Failed to move item [RecId: {item.Scene.Recording.RecordingId}, SceneId:{item.Scene.SceneId}");
                        _eventAggregator.GetEvent<MediaManagerProcessingCompletedEvent>()
                            .Publish(new MediaManagerProcessingCompletedEventArgs(ex, suppressNotifications));
                        return;
                    }
                }

                _eventAggregator.GetEvent<MediaManagerProcessingCompletedEvent>()
                    .Publish(new MediaManagerProcessingCompletedEventArgs(_stopProcessing, suppressNotifications));
            }
            finally
            {
                IsProcessing = false;
                _currentScene = null;

                // An exception from these calls escapes ProcessItem, and StartInternal logs it;
                // the reload is then not published.
                var lts = await _storageManager.GetStorage(MediaLocation.General);
                var sts = await _storageManager.GetStorage(MediaLocation.Embedded);

                _eventAggregator.GetEvent<MediaManagerReloadedEvent>()
                    .Publish(new MediaManagerReloadedEventArgs(lts, sts));
            }
        }

        /// <summary>
        /// The flag is set before the task is stopped, so once the item's wait returns the loop
        /// breaks instead of going on to the next item. Failures here are only logged.
        /// </summary>
        public async Task Abort()
        {
            try
            {
                _stopProcessing = true;
                await _longRunningTaskManager.StopLongRunningTask();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to stop upload");
            }
        }

        public async Task Deactivate()
        {
            await _storageManager.CloseMedia();
        }

        private Task Start(params ProcessingItem[] items)
        {
            return StartInternal(items, false);
        }

        /// <summary>
        /// Resets the stop flag for the new run and logs any exception instead of rethrowing it, so
        /// awaiting callers never see a failure. Item failures reach listeners through the
        /// completion event.
        /// </summary>
        private async Task StartInternal(ProcessingItem[] items, bool suppressNotifications)
        {
            try
            {
                _stopProcessing = false;
                await ProcessItem(items, suppressNotifications);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to start upload");
            }
        }

        /// <summary>
        /// Wraps each scene with no tracking container, so ProcessItem starts a new MoveTask per
        /// scene with the given action. Example: Start(Move, a, b) moves a, then b; if a fails, b
        /// is not attempted.
        /// </summary>
        public Task Start(MediaProcessingAction action, params Scene[] scenes)
        {
           return StartInternal(scenes.Select(x => new ProcessingItem(null, x, action)).ToArray(), false);
        }

        /// <summary>
        /// Same as Start, but the completion event carries SuppressCompletionNotification true; the
        /// started and reload events are unchanged.
        /// </summary>
        public Task StartSilently(MediaProcessingAction action, params Scene[] scenes)
        {
           return StartInternal(scenes.Select(x => new ProcessingItem(null, x, action)).ToArray(), true);
        }

        /// <summary>
        /// Publishes a reload in which General storage is a newly constructed Storage rather than
        /// one read from the storage manager, next to the current Embedded storage. Unlike Load, it
        /// does not check IsProcessing. Enumeration errors are logged and rethrown.
        /// </summary>
        public async Task ResetLts()
        {
            await _longRunningTaskManager.WaitForLongRunningTask(0);

            Storage sts;
            Storage lts;
            try
            {
                sts = await _storageManager.GetStorage(MediaLocation.Embedded);
                lts = new Storage();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to enumerate storages");
                throw;
            }

            _eventAggregator.GetEvent<MediaManagerReloadedEvent>().Publish(new MediaManagerReloadedEventArgs(lts, sts));
        }

        /// <summary>
        /// While processing is in progress it returns false at once, without waiting or publishing.
        /// Otherwise it waits on the long-running task manager, reads both storages, publishes them
        /// and returns true. Enumeration errors are logged and rethrown, so no reload is published.
        /// </summary>
        public async Task<bool> Load()
        {
            if (IsProcessing)
            {
                return false;
            }

            await _longRunningTaskManager.WaitForLongRunningTask(0);

            Storage sts;
            Storage lts;
            try
            {
                sts = await _storageManager.GetStorage(MediaLocation.Embedded);
                lts = await _storageManager.GetStorage(MediaLocation.General);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to enumerate storages");
                throw;
            }

            _eventAggregator.GetEvent<MediaManagerReloadedEvent>().Publish(new MediaManagerReloadedEventArgs(lts, sts));

            return true;
        }

        /// <summary>
        /// Load runs in finally, so a reload is attempted even when the deletion throws; the
        /// deletion's exception then propagates, unless Load itself throws. While processing, Load
        /// returns false and publishes nothing.
        /// </summary>
        public async Task Delete(MediaLocation storageType, Scene scene)
        {
            try
            {
                await _storageManager.DeleteScene(storageType, scene, false);
            }
            finally
            {
                await Load();
            }
        }

        /// <summary>
        /// Reloads in finally, as the scene overload does.
        /// </summary>
        public async Task Delete(MediaLocation storageType, Recording recording)
        {
            try
            {
                await _storageManager.DeleteRecording(storageType, recording);
            }
            finally
            {
                await Load();
            }
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Drops the remote handlers, so the next session's manager answers.
        /// </summary>
        public void Dispose()
        {
            _rmtSubscriber.Dispose();
        }
    }
}
