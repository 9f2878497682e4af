/*
 * Keeps an in-memory copy of each media location's recordings and scenes, fetched from the cluster
 * over communication sessions, plus the latest storage status per location. Aggregator events,
 * cluster initialization and local edits such as rename, delete and path change do not fetch
 * anything. They only mark that location's StorageCacheState. The next GetStorage, Reload or name
 * lookup runs LoadStorage, which re-fetches either the whole location or only the marked
 * recordings and scenes, then clears the marks. Operations that change media first close any open
 * playback, and remote-control requests for status and listings are answered from the same cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Prirorio.Events;
using Prirorio.Model;
using Prirorio.Network;
using Prirorio.Services.Application;
using Prirorio.Services.RemoteControl;
using Prirorio.Services.RemoteControl.Requests;
using NLog;
using Prism.Events;

namespace Prirorio.Services;

public class StorageManager : IDisposable
{
    private readonly IClusterCommunicator _communicator;
    private readonly IEventAggregator _eventAggregator;
    private readonly Configuration _configuration;
    private readonly IMachineRepository _machineRepository;
    private readonly RmtRequestSubscriber _rmtSubscriber;

    /// <summary>
    /// The constructor creates one Storage and one StorageCacheState for every MediaLocation value,
    /// so indexing these two dictionaries by a location always finds an entry. _storageStatus is
    /// filled only as statuses arrive.
    /// </summary>
    private readonly Dictionary<MediaLocation, Storage> _storages = new Dictionary<MediaLocation, Storage>();
    private readonly Dictionary<MediaLocation, StorageStatus> _storageStatus = new();
    private readonly Dictionary<MediaLocation, StorageCacheState> _storageCacheState = new();

    public StorageManager(IClusterCommunicator communicator, IEventAggregator eventAggregator, Configuration configuration, IMachineRepository machineRepository, IClusterEventsService clusterEventsService, RmtRequestSubscriber rmtSubscriber)
    {
        _communicator = communicator;
        _eventAggregator = eventAggregator;
        _configuration = configuration;
        _machineRepository = machineRepository;
        _rmtSubscriber = rmtSubscriber;

        foreach(MediaLocation location in Enum.GetValues(typeof(MediaLocation)))
        {
            _storages[location] = new Storage();
            _storageCacheState[location] = new StorageCacheState();
        }

        // A machine connection change or a configuration change asks for a full reload of every
        // location.
        eventAggregator.GetEvent<MachinesConnectionChangedEvent>().Subscribe(OnMachineConnectionChanged);
        eventAggregator.GetEvent<StorageAffectedEvent>().Subscribe(OnStorageAffectedEvent);
        eventAggregator.GetEvent<ConfigurationChangedEvent>().Subscribe(UiConfigurationChanged);
        clusterEventsService.SubscribeForClusterInitialization(OnInitializeCluster, 1);

        // Cluster status and operation progress replace the cached statuses and publish
        // StorageMetricUpdatedEvent at once.
        communicator.ClusterStatusReceived += CommunicatorOnClusterStatusReceived;
        communicator.CurrentOperationProgressChanged += CommunicatorOnCurrentOperationProgressChanged;

        ConfigureRmtAccess();
    }

    private void ConfigureRmtAccess()
    {
        // Free space is read from the cached status. A location with no status received yet yields
        // the placeholder from GetStorageStatus, which sets only Location.
        _rmtSubscriber.RegisterRequest<StorageStatusRequest, StorageStatusInfo>(reporter =>
        {
            var result = new StorageStatusInfo();

            var status = GetStorageStatus(MediaLocation.Recordings);
            result.RecordingStorageFreeSpace = status.FreeSpace;

            status = GetStorageStatus(MediaLocation.Lts);
            result.GeneralStorageBytesFreeSpace = status.FreeSpace;

            return Task.FromResult(result);
        });

        // The listing first loads the requested location if its cache is dirty.
        _rmtSubscriber.RegisterRequest<StorageListRequest, StorageListInfo>((request, reporter) => BuildStorageListInfo(request.Location));
    }

    /// <summary>
    /// Builds one RecordingInfo per cached recording and one SceneInfo per scene. It opens a
    /// separate session for each scene to fetch device metadata, so one listing costs one server
    /// round trip per scene.
    /// </summary>
    private async Task<StorageListInfo> BuildStorageListInfo(MediaLocation location)
    {
        var storage = await GetStorage(location);
        var info = new StorageListInfo();
        info.Recordings = new List<StorageListInfo.RecordingInfo>();

        foreach(Recording recording in storage.GetRecordings())
        {
            var recInfo = new StorageListInfo.RecordingInfo
            {
                Name = recording.RecordingName,
                RecordingId = recording.RecordingId,
                Time = recording.Date
            };
            recInfo.Scenes = new List<StorageListInfo.SceneInfo>();
            foreach(Scene recordingScene in recording.Scenes)
            {
                // Duration is the scene length in milliseconds, with the fraction dropped by the
                // cast to ulong.
                var sceneInfo = new StorageListInfo.SceneInfo
                {
                    Name = recordingScene.SceneName,
                    Id = recordingScene.SceneId,
                    Notes = recordingScene.Note,
                    Time = recordingScene.Date,
                    Duration = (ulong)recordingScene.Length.TotalMilliseconds,
                    MaxFramesCount = recordingScene.MaxFrames,
                    MinFramesCount = recordingScene.MinFrames
                };

                // A failure while fetching one scene's metadata is caught and stored as text in
                // Error, so the remaining scenes are still listed.
                try
                {
                    using ICommunicationSession session = await _communicator.Communicate();
                    DeviceRecordingMetadata[] deviceMetadata = await session.GetMediaExtInfo(location, recording.Volume.Id, recording.RecordingId, recordingScene.SceneId);
                    // Start and end are counted from the scene's first frame.
                    long sceneStart = deviceMetadata.OfType<CameraRecordingMetadata>().Select(x => x.FirstFrameTime).DefaultIfEmpty().Min();
                    sceneInfo.DeviceMetadata = new List<StorageListInfo.DeviceRecordingInfo>();
                    // Only camera metadata is listed; other device metadata types are dropped by
                    // OfType.
                    foreach(var cm in deviceMetadata.OfType<CameraRecordingMetadata>())
                    {
                        sceneInfo.DeviceMetadata.Add(new StorageListInfo.DeviceRecordingInfo
                        {
                            Name = cm.Device.Name,
                            Start = TsHelper.ToGlobalTs(cm.FirstFrameTime, sceneStart, cm.TsResolution),
                            End = TsHelper.ToGlobalTs(cm.LastFrameTime, sceneStart, cm.TsResolution),
                            FramesCount = cm.FramesCount
                        });
                    }
                }
                catch(Exception e)
                {
                    sceneInfo.Error = e.ToString();
                }

                recInfo.Scenes.Add(sceneInfo);
            }
            info.Recordings.Add(recInfo);
        }

        return info;
    }

    private void CommunicatorOnCurrentOperationProgressChanged(object sender, MachineOperationProgressChangedEventArgs e)
    {
        UpdateStorageMetric(e.StorageStatus);
    }

    private void CommunicatorOnClusterStatusReceived(object sender, ClusterStatusReceivedEventArgs e)
    {
        UpdateStorageMetric(e.Status.StorageStatuses);
    }

    /// <summary>
    /// Stores each status under its location, overwriting the previous one, and publishes nothing,
    /// so LoadStorage can publish once after all of its fetches.
    /// </summary>
    private void UpdateStorageMetricWithoutNotifications(params StorageStatus[] storageStatuses)
    {
        foreach(StorageStatus status in storageStatuses)
        {
            _storageStatus[status.Location] = status;
        }
    }

    private void UiConfigurationChanged(ConfigurationChangedEventArgs obj)
    {
        foreach(KeyValuePair<MediaLocation, StorageCacheState> pair in _storageCacheState)
        {
            pair.Value.RequestCompleteReload();
        }
    }

    private void UpdateStorageMetric(params StorageStatus[] storageStatuses)
    {
        UpdateStorageMetricWithoutNotifications(storageStatuses);
        _eventAggregator.GetEvent<StorageMetricUpdatedEvent>().Publish(new StorageMetricUpdatedEventArgs());
    }

    /// <summary>
    /// Looks the scene up by SceneId when one is given, otherwise by recording name and scene name.
    /// On a miss it reports the reason through the reporter and returns null instead of throwing.
    /// </summary>
    public async Task<Scene> FindSceneForRequest(IMediaRequest request, IRmtRequestReporter reporter, MediaLocation location = MediaLocation.Recordings)
    {
        var storage = await GetStorage(location);

        Scene? scene = null;
        if(request.SceneId != Guid.Empty)
        {
            scene = storage.FindScene(request.SceneId);
            if(scene == null)
            {
                reporter.Report($"Unable to find scene with guid: {request.SceneId}", "");
                return null;
            }
        }
        else
        {
            scene = storage.FindScene(request.RecordingName, request.SceneName);
            if(scene == null)
            {
                reporter.Report($"Unable to find scene \"{request.SceneName}\" in recording \"{request.RecordingName}\"", "");
                return null;
            }
        }
        return scene;
    }

    /// <summary>
    /// Returns the last status received for the location, or a new status with only Location set if
    /// none has arrived yet.
    /// </summary>
    public StorageStatus GetStorageStatus(MediaLocation storageType)
    {
        if(_storageStatus.TryGetValue(storageType, out var value))
        {
            return value;
        }
        return new StorageStatus { Location = storageType };
    }


    /// <summary>
    /// Closes playback, then loads recordings. A load failure is ignored here, and because Reset is
    /// then never reached the cache stays dirty and the next access retries.
    /// </summary>
    private async Task OnInitializeCluster(ICommunicationSession session)
    {
        await CloseMedia(session);

        try
        {
            await LoadStorage(session, MediaLocation.Recordings);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The narrowest mark is used. Recording plus scene marks one scene, recording alone marks the
    /// whole recording, and no recording asks for a full reload of that location.
    /// </summary>
    private void OnStorageAffectedEvent(StorageAffectedEventArgs obj)
    {
        if(obj.ChangedRecording != null)
        {
            if(obj.ChangedScene != null)
            {
                _storageCacheState[obj.Location].SetSceneDirty(obj.ChangedRecording.Value, obj.ChangedScene.Value);
                return;
            }

            _storageCacheState[obj.Location].SetRecordingDirty(obj.ChangedRecording.Value);
            return;
        }

        _storageCacheState[obj.Location].RequestCompleteReload();
    }

    private void OnMachineConnectionChanged(MachinesConnectionChangedEventArgs obj)
    {
        foreach(var value in _storageCacheState.Values)
        {
            value.RequestCompleteReload();
        }
    }

    /// <summary>
    /// Tracks which part of one location's cached Storage is stale. It starts with a full reload
    /// pending, so the first access enumerates everything. Scene marks are absorbed by recording
    /// marks, and both are absorbed by a full reload.
    /// </summary>
    class StorageCacheState
    {
        private HashSet<Guid> _dirtyRecordings = new HashSet<Guid>();
        private HashSet<Tuple<Guid, Guid>> _dirtyScenes = new HashSet<Tuple<Guid, Guid>>();
        private bool _completeReloadNeeded = true;
        private int _version;

        public bool CompleteReloadNeeded => _completeReloadNeeded;

        /// <summary>
        /// Changes with every mark, so a load can tell whether marks came in while it ran.
        /// </summary>
        public int Version => _version;

        public bool IsDirty => CompleteReloadNeeded || _dirtyRecordings.Count > 0 || _dirtyScenes.Count > 0;

        public void SetSceneDirty(Guid recordingId, Guid sceneId)
        {
            // The version is bumped before the early return as well, so a load already in progress
            // will skip its Reset.
            _version++;
            if(_dirtyRecordings.Contains(recordingId))
            {
                // if recording is dirty, then all scenes will be reloaded anyway
                return;
            }

            _dirtyScenes.Add(Tuple.Create(recordingId, sceneId));
        }

        public void SetRecordingDirty(Guid recordingId)
        {
            _version++;
            // since the whole recording and all its scenes will be reloaded, no point tracking scenes inside the recording
            _dirtyScenes.RemoveWhere(scene => scene.Item1 == recordingId);
            _dirtyRecordings.Add(recordingId);
        }

        public void RequestCompleteReload()
        {
            _version++;
            _completeReloadNeeded = true;
            _dirtyScenes.Clear();
            _dirtyRecordings.Clear();
        }

        /// <summary>
        /// Does nothing when marks came in after the given version, so they are not lost.
        /// </summary>
        public void Reset(int version)
        {
            if(version != _version)
            {
                return;
            }
            _completeReloadNeeded = false;
            _dirtyRecordings.Clear();
            _dirtyScenes.Clear();
        }

        /// <summary>
        /// Both getters return the live sets. LoadStorage copies them with ToArray before awaiting,
        /// so marks added during a fetch do not change a set that is being enumerated.
        /// </summary>
        public HashSet<Guid> GetDirtyRecording() => _dirtyRecordings;

        public HashSet<Tuple<Guid, Guid>> GetDirtyScenes() => _dirtyScenes;
    }

    /// <summary>
    /// The recording is marked dirty in finally, so even a failed delete makes the next load
    /// re-fetch that recording. With checkExistance set, the scene is deleted only if an
    /// enumeration still lists it.
    /// </summary>
    public async Task DeleteScene(MediaLocation location, Scene scene, bool checkExistance = false)
    {
        try
        {
            using ICommunicationSession session = await _communicator.Communicate();
            await CloseMedia(session);
            if(checkExistance)
            {
                await DeleteMediaIfExists(session, location, scene.Recording.Volume.Id, scene.Recording.RecordingId, scene.SceneId);
            }
            else
            {
                await session.DeleteMedia(location, scene.Recording.Volume.Id, scene.Recording.RecordingId, scene.SceneId);
            }
        }
        finally
        {
            _storageCacheState[location].SetRecordingDirty(scene.Recording.RecordingId);
        }
    }

    /// <summary>
    /// Acts only in playback mode: it closes the media on the given session and publishes
    /// MediaClosedEvent on both the playback event sink and the application aggregator.
    /// </summary>
    public async Task CloseMedia(ICommunicationSession session)
    {
        if(_machineRepository.Manager.Status.General == GeneralState.PlaybackMode)
        {
            await session.CloseMedia();
            _communicator.PlaybackEventsSink.GetEvent<MediaClosedEvent>().Publish(null);
            _eventAggregator.GetEvent<MediaClosedEvent>().Publish(null);
        }
    }

    /// <summary>
    /// Same as the overload above, but it opens its own session and releases it before the events
    /// are published.
    /// </summary>
    public async Task CloseMedia()
    {
        if(_machineRepository.Manager.Status.General == GeneralState.PlaybackMode)
        {
            using(ICommunicationSession session = await _communicator.Communicate())
            {
                await session.CloseMedia();
            }
            _communicator.PlaybackEventsSink.GetEvent<MediaClosedEvent>().Publish(null);
            _eventAggregator.GetEvent<MediaClosedEvent>().Publish(null);
        }
    }

    /// <summary>
    /// The local Recording is renamed only after the server call returns. The recording is then
    /// marked dirty so the next load takes the server's version.
    /// </summary>
    public async Task RenameRecord(Recording recording, string newName)
    {
        using var session = await _communicator.Communicate();
        await CloseMedia(session);
        await session.RenameRecord(recording.MediaLocation, recording.Volume.Id, recording.RecordingId, newName);
        recording.RecordingName = newName;
        _storageCacheState[recording.MediaLocation].SetRecordingDirty(recording.RecordingId);
    }

    /// <summary>
    /// Only this scene is marked, so the next load re-fetches one scene rather than the whole
    /// recording.
    /// </summary>
    public async Task RenameScene(Scene scene, string newName)
    {
        using var session = await _communicator.Communicate();
        await CloseMedia(session);
        await session.RenameScene(scene.Recording.MediaLocation, scene.Recording.Volume.Id, scene.Recording.RecordingId, scene.SceneId, newName);
        scene.SceneName = newName;
        _storageCacheState[scene.Recording.MediaLocation].SetSceneDirty(scene.Recording.RecordingId, scene.SceneId);
    }

    public async Task EditNote(Scene scene, string note)
    {
        using var session = await _communicator.Communicate();
        await CloseMedia(session);
        await session.UpdateNotes(scene, note);
        scene.Note = note;
    }

    /// <summary>
    /// The scenes to delete come from the cached storage, which is loaded first if dirty. A
    /// recording with no cached scenes therefore deletes nothing. Each DeleteScene opens its own
    /// session and marks the recording dirty.
    /// </summary>
    public async Task DeleteRecording(MediaLocation storageType, Recording recording)
    {
        await CloseMedia();
        var storage = await GetStorage(storageType);
        var scenesToDelete = storage.GetScenes().Where(x => x.Recording.RecordingId == recording.RecordingId).ToArray();
        foreach(var scene in scenesToDelete)
        {
            await DeleteScene(storageType, scene);
        }
    }

    /// <summary>
    /// Returns whether the LTS cache still needs loading. That is true after a path change; with
    /// the path unchanged it reflects whatever marks are pending.
    /// </summary>
    public async Task<bool> SetLtsStoragePath(string path)
    {
        using var session = await _communicator.Communicate();
        var manager = _machineRepository.Manager;
        if(manager.GeneralStoragePath != path)
        {
            // The new path is stored and the reload flagged before the server call. If the server
            // call fails, the previous path is put back.
            var previousPath = manager.GeneralStoragePath;
            manager.GeneralStoragePath = path;
            // On failure the path is restored but this reload mark stays, so the next access
            // re-enumerates LTS anyway.
            _storageCacheState[MediaLocation.Lts].RequestCompleteReload();
            await CloseMedia(session);
            try
            {
                await session.SetLtsStoragePath(path);
            }
            catch
            {
                manager.GeneralStoragePath = previousPath;
                throw;
            }
        }
        return _storageCacheState[MediaLocation.Lts].IsDirty;
    }

    /// <summary>
    /// Reuses the id of a cached recording with this name within the configured time delta;
    /// otherwise it returns a fresh Guid.
    /// </summary>
    public async Task<Guid> GetRecordingId(string recordName)
    {
        await LoadStorages(MediaLocation.Recordings);
        var record = _storages[MediaLocation.Recordings].FindRecordingByNameAndTimeDelta(recordName, _configuration.SameRecordingNameTimeDelta);
        return record == null ? Guid.NewGuid() : record.RecordingId;
    }

    /// <summary>
    /// Returns the trimmed name if the recording has no scene with it. Otherwise it splits off the
    /// trailing digits as a counter and increments it, keeping the zero padding, until the name is
    /// free. For example, a taken "Take 09" gives prefix "Take ", precision 2 and number 9, then
    /// tries "Take 10". A taken "Intro" gives "Intro1".
    /// </summary>
    public async Task<string> GetNextSceneName(Guid recordId, string sceneName)
    {
        await LoadStorages(MediaLocation.Recordings);

        string prefix;
        int number = 0;
        int precision = 0;

        if(string.IsNullOrWhiteSpace(sceneName))
        {
            prefix = string.Empty;
        }
        else
        {
            // Trailing spaces are trimmed first so they do not hide the trailing digits.
            sceneName = sceneName.TrimEnd();
            if(char.IsNumber(sceneName, sceneName.Length - 1))
            {
                int start = sceneName.Length - 2;
                // Walks left across the digit run, so start ends on the last non-digit. It ends at
                // -1 when the whole name is digits: "007" leaves the prefix empty, precision 3 and
                // number 7, so the next name tried is "008".
                for(; start >= 0 && char.IsNumber(sceneName, start); start--) { }
                string numberPart = sceneName;
                if(start < 0)
                {
                    prefix = string.Empty;
                }
                else
                {
                    numberPart = sceneName.Substring(start + 1);
                    prefix = sceneName.Substring(0, start + 1);
                }
                precision = numberPart.Length;
                // A digit run too large for int makes int.Parse throw OverflowException.
                number = int.Parse(numberPart, NumberStyles.Any, CultureInfo.InvariantCulture);
            }
            else
            {
                prefix = sceneName;
            }
        }

        // A blank name is looked up unchanged; if that name is taken, numbering starts at "1".
        while(_storages[MediaLocation.Recordings].FindScene(recordId, sceneName) != null)
        {
            number++;
            sceneName = prefix + number.ToString("D" + precision, CultureInfo.InvariantCulture);
        }

        return sceneName;
    }

    /// <summary>
    /// Loads each location in turn, each over its own session. Only locations with a dirty cache
    /// contact the server.
    /// </summary>
    public async Task Reload()
    {
        foreach(var storage in _storages)
        {
            await LoadStorages(storage.Key);
        }
    }

    /// <summary>
    /// Loads the location first if its cache is dirty, then returns the shared Storage instance.
    /// </summary>
    public async Task<Storage> GetStorage(MediaLocation storageType)
    {
        await LoadStorages(storageType);
        return _storages[storageType];
    }

    /// <summary>
    /// Enumerates the whole location to confirm that the scene exists. A null list counts as not
    /// found, and then nothing is deleted.
    /// </summary>
    private async Task DeleteMediaIfExists(ICommunicationSession session, MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId)
    {
        // Check if the scene exists before issuing a delete.
        MediaList media = await session.EnumerateMedia(location);
        bool finded = media != null &&
                      media.Scenes.Any(x => x.SceneId == sceneId && x.Recording.RecordingId == recordId);
        if(finded)
        {
            await session.DeleteMedia(location, volumeId, recordId, sceneId);
        }
    }

    public async Task<string[]> EnumeraStoragePath(string path)
    {
        using var session = await _communicator.Communicate();
        return await session.GetDirectoryList(path);
    }

    /// <summary>
    /// As in DeleteScene, the recording is marked dirty even when the delete throws.
    /// </summary>
    public async Task DeleteMediaIfExists(MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId)
    {
        try
        {
            using ICommunicationSession session = await _communicator.Communicate();
            await DeleteMediaIfExists(session, location, volumeId, recordId, sceneId);
        }
        finally
        {
            _storageCacheState[location].SetRecordingDirty(recordId);
        }
    }

    private async Task LoadStorages(MediaLocation location)
    {
        using ICommunicationSession connection = await _communicator.Communicate();
        await LoadStorage(connection, location);
    }

    /// <summary>
    /// Captures Version before any await, then either re-enumerates the whole location or
    /// re-fetches only the dirty recordings and scenes. It publishes StorageMetricUpdatedEvent once
    /// at the end.
    /// </summary>
    private async Task LoadStorage(ICommunicationSession connection, MediaLocation location)
    {
        var storageCacheState = _storageCacheState[location];
        if(!storageCacheState.IsDirty)
        {
            return;
        }

        var storage = _storages[location];
        var version = storageCacheState.Version;

        if(storageCacheState.CompleteReloadNeeded)
        {
            MediaList mediaList = await connection.EnumerateMedia(location);
            // The LTS path is copied from the manager on every complete reload, whichever location
            // is being loaded.
            _storages[MediaLocation.Lts].Path = _machineRepository.Manager.GeneralStoragePath;
            UpdateStorageMetricWithoutNotifications(mediaList.StorageStatus);
            // The storage is cleared only after the enumeration has returned, so a failed fetch
            // leaves the previous contents in place.
            storage.Clear();
            foreach(var scene in mediaList.Scenes)
            {
                storage.AddScene(scene);
            }
        }
        else
        {
            foreach(var recordingId in storageCacheState.GetDirtyRecording().ToArray())
            {
                MediaList mediaList = await connection.EnumerateMedia(location, recordingId);
                UpdateStorageMetricWithoutNotifications(mediaList.StorageStatus);
                // A dirty recording is dropped and rebuilt from the server's scene list, which
                // also removes scenes the server no longer has.
                storage.DeleteRecording(recordingId);
                foreach(var scene in mediaList.Scenes)
                {
                    storage.AddScene(scene);
                }
            }

            foreach(var (recordingId, sceneId) in storageCacheState.GetDirtyScenes().ToArray())
            {
                MediaList mediaList = await connection.EnumerateMedia(location, recordingId, sceneId);
                // An empty answer means the scene no longer exists, so it is removed from the
                // cache. Otherwise each returned scene replaces its cached copy.
                if(mediaList.Scenes.Length == 0)
                {
                    storage.DeleteScene(recordingId, sceneId);
                }
                else
                {
                    foreach(var scene in mediaList.Scenes)
                    {
                        storage.UpdateScene(scene);
                    }
                }

                UpdateStorageMetricWithoutNotifications(mediaList.StorageStatus);
            }
        }

        // Reset happens only after every fetch succeeded. An exception leaves the flags set, so
        // the next access retries; so do marks made while the fetches were awaited.
        storageCacheState.Reset(version);
        _eventAggregator.GetEvent<StorageMetricUpdatedEvent>().Publish(new StorageMetricUpdatedEventArgs());
    }

    /// <summary>
    /// Detaches from the communicator's events and disposes the remote-control subscriber.
    /// </summary>
    public void Dispose()
    {
        _communicator.ClusterStatusReceived -= CommunicatorOnClusterStatusReceived;
        _communicator.CurrentOperationProgressChanged -= CommunicatorOnCurrentOperationProgressChanged;
        _rmtSubscriber.Dispose();
    }
}
