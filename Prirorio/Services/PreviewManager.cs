/*
 * Keeps track of which cameras callers want previewed and brings the cluster's actual streams into
 * line with that set. StartPreview hands out tokens that are grouped per camera in _previewTokens,
 * and StopPreview(token) removes them. Both then call SyncPreviewState, which holds _previewLock
 * while it compares the groups with the cameras reporting IsStreaming, then stops and starts
 * streams over one communication session. PausePreview and WithPreivew set _isPreivewPaused so
 * that syncing does nothing, while power, recording and topology events lead into the same sync.
 * UpdateStreams pushes changed downscale factors to streams that are already live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Prism.Events;

using Prirorio.Services.Application;
using Prirorio.Events;
using Prirorio.Model;

using NLog;

namespace Prirorio.Services
{
    public class PreviewManager : IPreviewManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IClusterCommunicator _clusterCommunicator;
        private readonly IMachineRepository _machineRepository;

        /// <summary>
        /// The desired state: each camera that has an entry should be streaming. An entry is
        /// removed when its last token is removed or when the topology changes.
        /// </summary>
        private readonly Dictionary<DeviceId, PreviewGroup> _previewTokens = new Dictionary<DeviceId, PreviewGroup>();
        /// <summary>
        /// While true, SyncPreviewState and UpdateStreamParams return without contacting the
        /// cluster.
        /// </summary>
        private bool _isPreivewPaused;
        /// <summary>
        /// This lock is held across the awaited cluster calls. The monitor on _previewTokens is
        /// only taken briefly inside it and is never held across an await.
        /// </summary>
        private readonly AsyncLock _previewLock = new AsyncLock();

        /// <summary>
        /// Starts false, so no preview is started until a CamerasPowerChangedEvent reports that the
        /// cameras are powered.
        /// </summary>
        private bool _areCamerasPowered;

        /// <summary>
        /// All tokens for one camera share these stream settings. Restart asks the next sync to
        /// stop the stream and start it again. CurrentDownscaleFactor stays null until this class
        /// starts the stream, so until then UpdateStreams skips the group.
        /// </summary>
        private class PreviewGroup : List<PreviewToken>
        {
            public uint StreamCaps;
            public ulong StreamId;
            public bool Restart;
            public int? CurrentDownscaleFactor;
            public IScaleSelector ScaleSelector;
        }

        /// <summary>
        /// Removal matches tokens with List.Contains, and this class overrides no equality, so the
        /// exact instance returned by StartPreview must be passed back.
        /// </summary>
        public class PreviewToken : IPreviewToken
        {
            public ulong StreamId { get; set; }
        }

        public PreviewManager(IClusterCommunicator clusterCommunicator,
                              IEventAggregator eventAggregator,
                              IMachineRepository machineRepository,
                              IClusterEventsService clusterEventsService)
        {
            _clusterCommunicator = clusterCommunicator;
            _machineRepository = machineRepository;

            eventAggregator.GetEvent<CamerasPowerChangedEvent>().Subscribe(OnCameraPowerStateChanged);
            eventAggregator.GetEvent<RecordingStateChangedEvent>().Subscribe(OnRecordingStateChanged);
            eventAggregator.GetEvent<TopologyChangedEvent>().Subscribe(OnMachineConfigurationChanged);

            // When the cluster is configured, every camera still streaming is stopped, so the next
            // sync starts from a known state.
            clusterEventsService.SubscribeForClusterConfiguration(OnClusterConfigured, 1);
        }

        private async Task OnClusterConfigured(ICommunicationSession session)
        {
            var cameras = _machineRepository.GetDevices<Camera>();
            foreach (Camera camera in cameras)
            {
                if (camera.IsStreaming)
                    await session.StopPreview(camera);
            }
        }

        /// <summary>
        /// Drops every group, so tokens that callers still hold are no longer found by
        /// StopPreview(token). No sync is triggered here; the next one stops the cameras that still
        /// stream.
        /// </summary>
        void OnMachineConfigurationChanged(TopologyChangedEventArgs obj)
        {
            lock (_previewTokens)
            {
                _previewTokens.Clear();
            }
        }
                
        /// <summary>
        /// The pause stays in effect until ResumePreview or the end of a WithPreivew call clears
        /// it.
        /// </summary>
        public async Task PausePreview()
        {
            using (await _previewLock.Lock())
            {
                _isPreivewPaused = true;

                using (var connection = await _clusterCommunicator.Communicate())
                {
                    await StopPreview(connection);
                }
            }
        }

        /// <summary>
        /// Does not take _previewLock itself; both callers in this class already hold it. Frame
        /// capturing is stopped only when the manager reports Ready.
        /// </summary>
        public async Task StopPreview(ICommunicationSession connection)
        {
            var cameras = _machineRepository.GetDevices<Camera>();
            foreach (Camera camera in cameras)
            {
                if(camera.IsStreaming)
                    await connection.StopPreview(camera);
            }
            
            if (_machineRepository.Manager.Status.General == GeneralState.Ready)
            {
                await connection.StopCapturingFrames();
            }
        }

        /// <summary>
        /// SyncPreviewState takes _previewLock itself, so it is called only after the using block
        /// has released it.
        /// </summary>
        public async Task ResumePreview()
        {
            using (await _previewLock.Lock())
            {
                _isPreivewPaused = false;
            }
            SyncPreviewState();
        }


        /// <summary>
        /// Runs the action while every preview is stopped and the pause flag makes concurrent syncs
        /// return early. The inner finally clears the flag even if the action throws, and the outer
        /// finally resyncs to restore the wanted streams even if taking the lock or the connection
        /// failed.
        /// </summary>
        public async Task WithPreivew(Func<ICommunicationSession, Task> action)
        {
            try
            {
                using (await _previewLock.Lock())
                {
                    using (var connection = await _clusterCommunicator.Communicate())
                    {
                        _isPreivewPaused = true;

                        try
                        {
                            await StopPreview(connection);
                            await action(connection);
                        }
                        finally
                        {
                            _isPreivewPaused = false;
                        }
                    }
                }
            }
            finally
            {
                SyncPreviewState();
            }
        }

        /// <summary>
        /// Tokens not created by this class are silently ignored.
        /// </summary>
        public void StopPreview(IPreviewToken previewToken)
        {
            var realPreviewToken = (previewToken as PreviewToken);
            if (realPreviewToken == null)
                return;

            lock (_previewTokens)
            {
                foreach (var kv in _previewTokens)
                {
                    if (kv.Value.Contains(realPreviewToken))
                    {
                        kv.Value.Remove(realPreviewToken);

                        // The break is needed because removing a key while enumerating the
                        // dictionary makes the next step of the enumeration throw. Removing an
                        // item from a group's list does not affect the enumeration.
                        if (kv.Value.Count == 0)
                        {
                            _previewTokens.Remove(kv.Key);
                            break;
                        }
                    }
                }
            }

            SyncPreviewState();
        }

        /// <summary>
        /// The actual state, as reported by the repository, as opposed to the desired state held in
        /// _previewTokens.
        /// </summary>
        private DeviceId[] GetPreviewingCameras()
        {
            return _machineRepository.GetDevices<Camera>().Where((x) => x.IsStreaming).Select((x) => x.Id).ToArray();
        }

        /// <summary>
        /// Only the end of a recording triggers a sync; the start of one does not.
        /// </summary>
        private void OnRecordingStateChanged(RecordingStateChangedEventArgs obj)
        {
            if (!obj.IsRecording)
            {
                SyncPreviewState();
            }
        }

        private void OnCameraPowerStateChanged(CamerasPowerChangedEventArgs obj)
        {
            _areCamerasPowered = obj.ArePowered;
            SyncPreviewState();
        }

        /// <summary>
        /// Compares each started group's fresh ComputeDownScale with the factor in use. For
        /// example, a stream started at 2 whose selector now returns 4 is queued. The cluster work
        /// is then done outside the dictionary lock.
        /// </summary>
        public void UpdateStreams()
        {
            List<DeviceId> streamsToUpdate = new List<DeviceId>();

            lock(_previewTokens)
            {
                foreach(var kv in _previewTokens)
                {
                    if(kv.Value.CurrentDownscaleFactor != null && kv.Value.ScaleSelector != null)
                    {
                        int newDownscaleFactor = kv.Value.ScaleSelector.ComputeDownScale();
                        if (newDownscaleFactor != kv.Value.CurrentDownscaleFactor.GetValueOrDefault())
                        {
                            streamsToUpdate.Add(kv.Key);
                        }
                    }
                }
            }

            if (streamsToUpdate.Count > 0)
            {
                UpdateStreamParams(streamsToUpdate);
            }
        }


        /// <summary>
        /// The stream id is the camera's Id, so all tokens for a camera share one stream. The first
        /// caller's selector and caps define the group, and later selectors are ignored. A later
        /// nonzero caps value overwrites the caps and flags a restart, while caps of 0 keeps the
        /// existing ones. Every call returns a new token.
        /// </summary>
        public IPreviewToken StartPreview(DeviceId cameraId,
                                                 IScaleSelector scaleSelector,
                                                 uint caps
                                         )
        {
            ulong streamId = (ulong)cameraId.Id;

            PreviewToken previewToken = new PreviewToken()
            {
                StreamId = streamId
            };

            lock (_previewTokens)
            {
                PreviewGroup pg;
                if (!_previewTokens.TryGetValue(cameraId, out pg))
                {
                    pg = new PreviewGroup()
                    {
                        ScaleSelector = new ScaleSelectorWrapper(scaleSelector),
                        StreamCaps = caps,
                        StreamId = streamId
                    };
                    _previewTokens.Add(cameraId, pg);
                }
                else
                {
                    if (caps != 0)
                    {
                        pg.StreamCaps = caps;
                        pg.Restart = true;
                    }
                }
                pg.Add(previewToken);
            }

            SyncPreviewState();
            return previewToken;
        }

        /// <summary>
        /// Because this method is async void, it returns to UpdateStreams before the work finishes,
        /// and any exception is logged here since no caller can observe it.
        /// </summary>
        private async void UpdateStreamParams(List<DeviceId> streamsToUpdate)
        {
            try
            {
                using (await _previewLock.Lock())
                {
                    if (_isPreivewPaused || !_areCamerasPowered)
                        return;

                    var previewingCameras = GetPreviewingCameras();
                    // Cameras that stopped streaming in the meantime are dropped, so only live
                    // streams get new parameters.
                    streamsToUpdate.RemoveAll((item) => !previewingCameras.Contains(item));

                    Dictionary<DeviceId, PreviewGroup> updatePreviewList = new Dictionary<DeviceId, PreviewGroup>();
                    lock (_previewTokens)
                    {
                        foreach (var deviceId in streamsToUpdate)
                        {
                            PreviewGroup group;
                            if (_previewTokens.TryGetValue(deviceId, out group))
                            {
                                // The new factor is recorded before it is sent.
                                // MakeStreamParameters then asks the selector again for the value
                                // it actually sends.
                                group.CurrentDownscaleFactor = group.ScaleSelector.ComputeDownScale();
                                updatePreviewList[deviceId] = group;
                            }
                        }
                    }

                    using (var connection = await _clusterCommunicator.Communicate())
                    {
                        foreach (var kv in updatePreviewList)
                        {
                            Camera camera = _machineRepository.GetDevice<Camera>(kv.Key);
                            // Because this method is async void, it returns to its caller before
                            // the work finishes, and any exception is logged because no caller can
                            // observe it.
                            if(camera.IsStreaming && camera.IsActive)
                                await connection.SetStreamParameters(camera,
                                                                    MakeStreamParameters(camera, kv.Value));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Fatal error while updating camera stream parameters");
            }
        }

        /// <summary>
        /// Reconciles the groups with the streaming cameras. Example: groups A and B, with B
        /// flagged Restart, while B and C are streaming. A and B go to the start list and B and C
        /// to the stop list, so B restarts with its new caps and C ends.
        /// </summary>
        private async void SyncPreviewState()
        {
            try
            {
                using (await _previewLock.Lock())
                {
                    if (_isPreivewPaused || !_areCamerasPowered)
                        return;

                    DeviceId[] previewingCameras = GetPreviewingCameras();

                    Dictionary<DeviceId, PreviewGroup> startPreviewList = new Dictionary<DeviceId, PreviewGroup>();
                    List<DeviceId> stopPreviewList = new List<DeviceId>();

                    lock (_previewTokens)
                    {
                        foreach (var kv in _previewTokens)
                        {
                            // A camera is started if it is not streaming yet or if its group asked
                            // for a restart.
                            if (!previewingCameras.Contains(kv.Key) || kv.Value.Restart)
                            {
                                startPreviewList[kv.Key] = kv.Value;
                            }

                            if (kv.Value.Restart)
                            {
                                stopPreviewList.Add(kv.Key);
                                // The flag is cleared as soon as the restart is scheduled, so a
                                // failed restart is not retried by later syncs.
                                kv.Value.Restart = false;
                            }
                        }

                        // Cameras that are streaming but have no group are no longer wanted and
                        // are stopped.
                        foreach (var previewingCamera in previewingCameras)
                        {
                            if (!_previewTokens.ContainsKey(previewingCamera))
                            {
                                stopPreviewList.Add(previewingCamera);
                            }
                        }
                    }

                    try
                    {
                        if (previewingCameras.Length > 0 ||
                            startPreviewList.Count > 0 ||
                            stopPreviewList.Count > 0)
                        {
                            using (var connection = await _clusterCommunicator.Communicate())
                            {
                                if (startPreviewList.Count > 0)
                                {
                                    // Frame capturing is started only when the manager is neither
                                    // Ready nor Recording.
                                    if (_machineRepository.Manager.Status.General != GeneralState.Ready &&
                                        _machineRepository.Manager.Status.General != GeneralState.Recording)
                                    {
                                        await connection.StartCapturingFrames();
                                    }
                                }

                                //NOTE: Order matters. First stop all streams, then start.
                                //if we start first, cameras might run out of available streams.
                                await StopPreview(connection, stopPreviewList);
                                await StartPreview(connection, startPreviewList);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to start preview");
                    }
                } 
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Fatal error while synchronizing camera preview states");
            }         
        }

        /// <summary>
        /// Always uses the camera's full window and the fixed lossy compression settings. The
        /// downscale comes from ScaleSelectorWrapper, which never returns less than 1.
        /// </summary>
        private CameraStreamParameters MakeStreamParameters(Camera camera, PreviewGroup streamInfo)
        {
            return new CameraStreamParameters()
            {
                Window =
                {
                    X = 0,
                    Y = 0,
                    Width = (uint) camera.Parameters.Width,
                    Height = (uint) camera.Parameters.Height
                },
                Compression =
                {
                    CompressionType = CustomCompressionType.Lossy,
                    ChromasPerLumaQuad = 1,
                    ComponentSize = 8,
                    Flags = 1, // fSlowLossy
                    fQuality = 0.9f
                },
                DownScale = (uint)streamInfo.ScaleSelector.ComputeDownScale()
            };
        }

        /// <summary>
        /// Each camera has its own try block, so one failure is logged and the remaining cameras
        /// still start. Cameras that are already streaming or inactive are skipped.
        /// </summary>
        private async Task StartPreview(ICommunicationSession session,
                                        Dictionary<DeviceId, PreviewGroup> startPreviewList)
        {
            foreach (var streamInfo in startPreviewList)
            {
                try
                {
                    Camera camera = _machineRepository.GetDevice<Camera>(streamInfo.Key);
                    if (!camera.IsStreaming && camera.IsActive)
                    {
                        var streamParams = MakeStreamParameters(camera, streamInfo.Value);

                        await session.StartPreview(camera, streamInfo.Value.StreamId, streamInfo.Value.StreamCaps,
                                                    streamParams);
                        // Recording the factor makes this group eligible for the checks in
                        // UpdateStreams.
                        streamInfo.Value.CurrentDownscaleFactor = (int)streamParams.DownScale;
                    }
            
                    lock (_previewTokens)
                    {
                        PreviewGroup group;
                        if (_previewTokens.TryGetValue(streamInfo.Key, out group))
                        {
                            group.StreamId = streamInfo.Value.StreamId;
                        }       
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to start preview");
                }
            }
        }

        /// <summary>
        /// Each camera is stopped in its own try block, so one failure does not keep the rest
        /// streaming.
        /// </summary>
        private async Task StopPreview(ICommunicationSession session, List<DeviceId> stopPreviewList)
        {
            foreach (DeviceId streamSource in stopPreviewList)
            {
                try
                {
                    Camera camera = _machineRepository.GetDevice<Camera>(streamSource);
                    if(camera.IsStreaming)
                        await session.StopPreview(camera);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to stop preview");
                }
            }
        }

        /// <summary>
        /// Holds the caller's selector only weakly, so a group does not keep it alive. Nonpositive
        /// results are ignored. Example: a first result of 0 becomes 1, a later 3 replaces it, and
        /// once the selector is collected 3 keeps being returned.
        /// </summary>
        private class ScaleSelectorWrapper : IScaleSelector
        {
            private readonly WeakReference _scaleSelector;
            private int _lastUsedScale;

            public ScaleSelectorWrapper(IScaleSelector scaleSelector)
            {
                _scaleSelector = new WeakReference(scaleSelector);
#pragma warning disable CS0618 // This is used intentionally, as widgets should only attach to the scale selector on the UI thread.
                _lastUsedScale = scaleSelector.ComputeDownScale();
                if (_lastUsedScale <= 0)
                    _lastUsedScale = 1;
            }

            public int ComputeDownScale()
            {
                IScaleSelector scaleSelector = (IScaleSelector) _scaleSelector.Target;
                if (scaleSelector != null)
                {
                    int newScale = scaleSelector.ComputeDownScale();
                    if (newScale > 0)
                        _lastUsedScale = newScale;
                }

                return _lastUsedScale;
            }
        }
    }
}
