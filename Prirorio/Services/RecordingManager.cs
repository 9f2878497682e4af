/*
 * Starts, stops and triggers recordings on the cluster, and decides whether camera previews are
 * held off while a recording begins. SetRecordingParameters sends settings to the cluster and
 * keeps the recording mode and burst frame count, which StartRecording later reads to choose
 * between two start paths. The usual path runs the start inside PreviewManager.WithPreivew, which
 * stops previews, suppresses sync and requests a sync afterwards, while a short burst stops
 * previews on a plain connection instead. Both paths start a RecordingTask through the
 * long-running task manager, which is also asked to track a recording found already running when
 * the cluster initializes.
 */
using Prism.Events;
using System;
using System.Linq;
using System.Threading.Tasks;

using Prirorio.Services.Application;
using Prirorio.Events;
using Prirorio.Model;

namespace Prirorio.Services
{
    public class RecordingManager : IInitializable
    {
        private readonly IClusterCommunicator _clusterCommunicator;
        private readonly IMachineRepository _machineRepository;
        private readonly StorageManager _storageManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly PreviewManager _previewManager;
        private readonly LongRunningTaskManager _longRunningTaskManager;
        private readonly Configuration _configuration;
        /// <summary>
        /// Zero until SetRecordingParameters succeeds. In burst mode a zero count makes the
        /// estimated burst duration zero, so preview is skipped.
        /// </summary>
        private uint _photoBurstFrameCount;
        /// <summary>
        /// Holds the enum's default value until parameters are set, so the burst check in
        /// StartRecording depends on an earlier successful SetRecordingParameters call.
        /// </summary>
        private RecordingMode _recordingMode;

        /// <summary>
        /// This is in milliseconds, compared against the estimated burst duration.
        /// </summary>
        private readonly uint MinRecordingTimeToStartPreview = 500;

        /// <summary>
        /// StartRecording returns this with the scene name from GetNextSceneName, not the name the
        /// caller passed in.
        /// </summary>
        public class RecordingInfo
        {
            public Guid RecordingId { get; }
            public Guid SceneId { get; }
            public String SceneName { get; }

            public RecordingInfo(Guid recordingId, Guid sceneId, String sceneName)
            {
                RecordingId = recordingId;
                SceneId = sceneId;
                SceneName = sceneName;
            }
        }


        public RecordingManager(IClusterCommunicator clusterCommunicator,
                                IMachineRepository machineRepository,
                                StorageManager storageManager,
                                IEventAggregator eventAggregator,
                                PreviewManager previewManager,
                                Configuration configuration,
                                IClusterEventsService clusterEventsService,
                                LongRunningTaskManager longRunningTaskManager)
        {
            _configuration = configuration;
            _clusterCommunicator = clusterCommunicator;
            _machineRepository = machineRepository;
            _storageManager = storageManager;
            _eventAggregator = eventAggregator;
            _previewManager = previewManager;
            _longRunningTaskManager = longRunningTaskManager;
            clusterEventsService.SubscribeForClusterInitialization(OnClusterInitialized, 1);
        }

        /// <summary>
        /// Sends nothing on the session and reports true in every case. The adopted task uses the
        /// short constructor, without a record name or ids.
        /// </summary>
        private Task<bool> OnClusterInitialized(ICommunicationSession session)
        {
            if (_machineRepository.Manager.Status.General == GeneralState.Recording)
            {
                //Hook up with long running recording task
                // A recording already running on the cluster is picked up, so its progress is
                // tracked after the app reconnects.
                RecordingTask task = new RecordingTask(_eventAggregator, _machineRepository, _configuration);
                // The result is discarded, so a failed attempt to track the running recording is
                // silently ignored.
                _longRunningTaskManager.TryTrackLongRunningTask(task, out _);
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// All nine arguments go straight to the cluster. If that call throws, the stored mode and
        /// frame count keep their previous values.
        /// </summary>
        public async Task SetRecordingParameters(AcquisitionMode acquisitionMode,
                                           Compression compression,
                                           MediaContainerFormat container,
                                           RecordingMode recordingMode,
                                           float totalTime,
                                           float postRollTime,
                                           bool motionDetection,
                                           float motionSensitivity,
                                           uint photoBurstFrameCount)
        {
            using (var connection = await _clusterCommunicator.Communicate())
            {
                await connection.SetRecordingParameters(acquisitionMode,
                                            compression,
                                            container,
                                            recordingMode,
                                            totalTime,
                                            postRollTime,
                                            motionDetection,
                                            motionSensitivity,
                                            photoBurstFrameCount);
                // These are stored only after the cluster accepts them, so the burst check below
                // matches the parameters in effect.
                _recordingMode = recordingMode;
                _photoBurstFrameCount = photoBurstFrameCount;
            }
        }

        public async Task<RecordingInfo> StartRecording(String recordName, string sceneName)
        {
            // The recording id is looked up by name, while the scene id is always new, so each
            // call creates a distinct scene under that recording.
            Guid recordId = await _storageManager.GetRecordingId(recordName);
            Guid sceneId = Guid.NewGuid();

            bool startPreview = true;
            sceneName = await _storageManager.GetNextSceneName(recordId, sceneName);

            if (_recordingMode == RecordingMode.Burst)
            {
                // Only online cameras are considered. Min throws if there are none, and the checks
                // below reject a zero or non-finite rate.
                var minCameraFrameRate = _machineRepository.GetDevices<Camera>().Where(x=>!x.IsOffline).Min(x => x.Parameters.FrameRate);
                if (!double.IsNaN(minCameraFrameRate) && !double.IsInfinity(minCameraFrameRate) && minCameraFrameRate > 0)
                {
                    // For example, 10 frames at 30 fps take about 333 ms, which is under 500, so
                    // preview stays off for the short burst instead of being restarted in the
                    // middle.
                    if ((1000 / minCameraFrameRate) * _photoBurstFrameCount < MinRecordingTimeToStartPreview)
                    {
                        startPreview = false;
                    }
                }
            }

            if (startPreview)
            {
                // WithPreivew stops previews, runs this under the preview lock and requests a sync
                // afterwards even if the start throws. The exception still reaches the caller once
                // that is done.
                await _previewManager.WithPreivew(async connection =>
                {
                     await StartRecordingInternal(recordName, sceneName, recordId, sceneId, connection);
                });
            }
            else
            {
                try
                {
                    // Unlike WithPreivew, this path takes no preview lock, so a sync from another
                    // event can run while the recording starts.
                    using (var connection = await _clusterCommunicator.Communicate())
                    {
                        // Stops the streams without setting the pause flag, so a sync triggered
                        // when recording ends can bring previews back.
                        await _previewManager.StopPreview(connection);
                        await StartRecordingInternal(recordName, sceneName, recordId, sceneId, connection);
                    }
                }
                catch
                {
                    // Restores previews only when the start fails. On success they return through
                    // the recording-stopped event.
                    await _previewManager.ResumePreview();
                    throw;
                }
            }

            // Reached only when the start succeeds, because a failed start throws out of either
            // branch.
            return new RecordingInfo(recordId, sceneId, sceneName);
        }

        private async Task StartRecordingInternal(string recordName, string sceneName, Guid recordingId, Guid sceneId,
            ICommunicationSession connection)
        {
            // The task starts on the caller's connection, the same session that just stopped the
            // previews.
            try
            {
                await _longRunningTaskManager.StartLongRunningTask(new RecordingTask(_eventAggregator, _machineRepository,
                                                                        _configuration,
                                                                        recordName, recordingId,
                                                                        sceneName, sceneId), connection);
            }
            finally
            {
                // Published even if the start fails, because the storage layout may already have
                // changed.
                _eventAggregator.GetEvent<StorageAffectedEvent>().Publish(new StorageAffectedEventArgs(MediaLocation.Ssd, recordingId, sceneId));
            }
        }

        /// <summary>
        /// Nothing is done with previews here. PreviewManager syncs them again when it sees the
        /// recording-state event report that recording has stopped.
        /// </summary>
        public async Task StopRecording()
        {
            await _longRunningTaskManager.StopLongRunningTask();
        }

        /// <summary>
        /// Each call opens and disposes its own session, and the same holds for
        /// CalibrateMotionDetection.
        /// </summary>
        public async Task Trigger()
        {
            using (var session = await _clusterCommunicator.Communicate())
            {
                await session.TriggerRecording();
            }
        }

        public async Task CalibrateMotionDetection()
        {
            using (var session = await _clusterCommunicator.Communicate())
            {
                await session.CalibrateMotionDetection();
            }
        }

        /// <summary>
        /// Empty, because the only setup is the cluster-initialization subscription made in the
        /// constructor.
        /// </summary>
        public void Initialize()
        {
        }
    }
}
