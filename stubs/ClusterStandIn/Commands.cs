// Stand-in for the recording cluster: the manager's answers to the control-link requests, from
// its cameras, media, stored parameter sets and system configuration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Prirorio.Model;
using Prirorio.Network.Communicator;
using Prirorio.Network.DataContracts;
using Prirorio.Network.DataContracts.Packets;
using Prirorio.Network.DataContracts.Responses;
using Reply = System.Collections.Generic.KeyValuePair<Prirorio.Network.DataContracts.NetCommand, byte[]>;

namespace Prirorio.ClusterStandIn
{
    public partial class Cluster
    {
        private const int FrameRateId = 3, ResetId = 7, LogLevelsId = 1, CapacityId = 2, CameraCountId = 3, SensorId = 4;
        private const ulong Microseconds = 1000000;
        private const uint Cancel = 0x0004, UpdateSpeed = 0x0010, SingleFrame = 0x0040;

        /// <summary>
        /// A camera's parameters. The frame rate is hard-core: a change waits for ApplyDeferredSettings.
        /// </summary>
        private static readonly DeviceParameterDefinition CameraDefinition = Group(0, "Camera",
            new IntegerDeviceParameterDefinition(1, "Width", "", false) { SemanticId = CameraParameters.WidthSemanticId, IsReadOnly = true },
            new IntegerDeviceParameterDefinition(2, "Height", "", false) { SemanticId = CameraParameters.HeightSemanticId, IsReadOnly = true },
            new FloatDeviceParameterDefinition(FrameRateId, "Frame rate", "", true) { SemanticId = CameraParameters.FrameRateSemanticId },
            new IntegerDeviceParameterDefinition(4, "Exposure, µs", "", false),
            new FloatDeviceParameterDefinition(5, "Gain", "", false),
            new BoolDeviceParameterDefinition(6, "Auto white balance", "", false),
            new ButtonDeviceParameterDefinition(ResetId, "Reset to defaults", "", false));

        private static readonly EntityDefinition SystemDefinition = new EntityDefinition(1000, Group(0, "System", new IntegerDeviceParameterDefinition(LogLevelsId, "Log levels", "", false)));
        private static readonly EntityDefinition MachineDefinition = new EntityDefinition(1001, Group(0, "Machine", new IntegerDeviceParameterDefinition(CapacityId, "Storage capacity, GiB", "", false)));
        private static readonly EntityDefinition HardwareDefinition = new EntityDefinition(1002, Group(0, "Capture board", new IntegerDeviceParameterDefinition(CameraCountId, "Cameras", "", false) { IsReadOnly = true }));
        private static readonly EntityDefinition DeviceDefinition = new EntityDefinition(1003, Group(0, "Camera", new IntegerDeviceParameterDefinition(SensorId, "Sensor id", "", false)));

        private readonly NetEntityConfiguration _config;
        private readonly List<MediaListItem> _media = new List<MediaListItem>();
        private readonly Dictionary<Guid, Dictionary<int, ulong>> _frames = new Dictionary<Guid, Dictionary<int, ulong>>();
        private Dictionary<int, ulong> _captured = new Dictionary<int, ulong>();
        private readonly Dictionary<(int Type, string Name), Dictionary<int, Dictionary<int, object>>> _storedSets =
            new Dictionary<(int, string), Dictionary<int, Dictionary<int, object>>>();
        private MediaListSceneItem _recording, _openScene;
        private string _generalPath;

        private static DeviceParameterDefinition Group(int id, string title, params DeviceParameterDefinition[] children)
        {
            var group = new DeviceParameterDefinition(id, title, "", false);
            group.Children.AddRange(children);
            return group;
        }

        private static Dictionary<int, object> DefaultValues() => new Dictionary<int, object>
        {
            [1] = (long)Jpeg.Width, [2] = (long)Jpeg.Height, [FrameRateId] = 25.0, [4] = 10000L, [5] = 1.0, [6] = 0L
        };

        private Reply Handle(NetCommand command, byte[] body)
        {
            var ack = new Reply(NetCommand.Ack, null);
            Reply Answer(NetCommand code, object value) => new Reply(code, Json(value));
            switch (command)
            {
                case NetCommand.ConfigRequest:
                    return Answer(NetCommand.ResponseConfig, new NetClusterConfiguration
                    {
                        Manager = new Model.Manager { ClusterName = _name, GeneralStoragePath = _generalPath, Status = Status().ManagerStatus },
                        Machines = _machines.Select(x => new NetClusterConfiguration.MachineDesc { Id = x.Id, Name = "Recorder " + x.Id.Id }).ToArray(),
                        Devices = _devices.Select(x => new NetClusterConfiguration.DeviceDesc { Id = x.Id, MachineId = x.Machine.Id, GroupId = x.LocalId, LocalId = x.LocalId }).ToArray()
                    });
                case NetCommand.StatusRequest:
                    return Answer(NetCommand.ResponseStatus, Status());
                case NetCommand.GetGeneralStoragePath:
                    return Answer(NetCommand.ResponseGeneralStoragePath, new NetPacketResponseGeneralStoragePath { Path = _generalPath });
                case NetCommand.SetGeneralStoragePath:
                    _generalPath = Read<NetPacketSetGeneralStoragePath>(body).Path;
                    SetState(_state);
                    return ack;
                case NetCommand.GetDirectoryList:
                    var path = Read<NetPacketGetDirectoryList>(body).Path;
                    return Directory.Exists(path) ? Answer(NetCommand.ResponseStringList, Directory.GetDirectories(path)) : ack;

                case NetCommand.DeviceParametersSet:
                    var set = Read<NetPacketDeviceParametersSet>(body);
                    return Answer(NetCommand.ResponseDeviceParameters, set.DeviceSettings.Select(x =>
                    {
                        var device = Camera(set.DeviceType, x.Id);
                        foreach (var setting in x.Settings)
                            SetParameter(device, setting);
                        return Values(device);
                    }).ToList());
                case NetCommand.DeviceParametersGetList:
                    var type = Read<NetPacketDeviceParametersGetList>(body).DeviceType;
                    return Answer(NetCommand.ResponseDeviceParametersList, Cameras(type).Select(Definition).ToArray());
                case NetCommand.ApplyDeferredSettings:
                    var apply = Read<NetPacketApplyDeferredSettings>(body);
                    var deferred = Cameras(apply.DeviceType).Where(x => x.Pending.Count > 0 && (apply.CaptureDeviceMask & (1UL << (x.Id.Id - 1))) != 0).ToList();
                    foreach (var device in deferred)
                    {
                        device.Pending.ToList().ForEach(x => device.Values[x.Key] = x.Value);
                        device.Pending.Clear();
                    }
                    return deferred.Count == 0 ? ack : Answer(NetCommand.ResponseDeviceParameters, deferred.Select(Values).ToList());
                case NetCommand.SaveSettings:
                    var save = Read<NetPacketSaveSettings>(body);
                    _storedSets[(save.DeviceType, save.Name)] = Cameras(save.DeviceType).ToDictionary(x => x.Id.Id, x => new Dictionary<int, object>(x.Values));
                    return ack;
                case NetCommand.LoadSettings:
                    var load = Read<NetPacketLoadSettings>(body);
                    foreach (var stored in StoredSet(load.DeviceType, load.Name))
                        _devices.First(x => x.Id.Id == stored.Key).Values = new Dictionary<int, object>(stored.Value);
                    Push(NetCommand.NotificationUpdateParameters, new NetNotificationSettingUpdated { Definitions = Cameras(load.DeviceType).Select(Definition).ToArray() });
                    return ack;
                case NetCommand.DeleteSettings:
                    var delete = Read<NetPacketDeleteSettings>(body);
                    StoredSet(delete.DeviceType, delete.Name);
                    _storedSets.Remove((delete.DeviceType, delete.Name));
                    return ack;
                case NetCommand.LoadSettingsList:
                    var list = Read<NetPacketLoadSettingsList>(body);
                    return Answer(NetCommand.ResponseStringList, _storedSets.Keys.Where(x => x.Type == list.DeviceType).Select(x => x.Name).ToArray());
                case NetCommand.GetDeviceInfo:
                    return new Reply(NetCommand.ResponseDeviceInfo, DeviceInfo());
                case NetCommand.SetDeviceInfo:
                    foreach (var info in Read<NetPacketSetDeviceInfo>(body).DeviceInfos)
                    {
                        var device = Camera(info.DeviceType, info.DeviceId);
                        device.Name = info.Name;
                        Vector3D Vector(NetVector3D v) => new Vector3D(v.X, v.Y, v.Z);
                        device.Position = new CaptureDevicePosition(Vector(info.Position.Location), Vector(info.Position.Direction), info.Position.Rotation);
                    }
                    return ack;

                case NetCommand.StreamStart:
                    var stream = Read<NetPacketStreamStart>(body);
                    var camera = Camera(stream.DeviceType, (int)stream.DeviceId);
                    if (!_powered)
                        throw new InvalidOperationException("The cameras are powered off");
                    camera.Machine.Play(new Recorder.Stream
                    {
                        DeviceId = stream.DeviceId, StreamId = stream.StreamId, End = ulong.MaxValue, Step = camera.FramePeriod,
                        FramePeriod = camera.FramePeriod, PeriodMs = (int)(camera.FramePeriod / 1000)
                    });
                    SetState(_state);
                    return ack;
                case NetCommand.StreamSetParameters:
                    var parameters = Read<NetPacketStreamSetParameters>(body);
                    Camera(parameters.DeviceType, (int)parameters.DeviceId);
                    return ack;
                case NetCommand.StreamStop:
                    var stop = Read<NetPacketStreamStop>(body);
                    Camera(stop.DeviceType, (int)stop.DeviceId).Machine.Stop(x => x.DeviceId == stop.DeviceId);
                    SetState(_state);
                    return ack;
                case NetCommand.SetCameraPowerState:
                    _powered = Read<NetPacketSetCameraPowerState>(body).IsPowered;
                    if (!_powered)
                        _machines.ForEach(x => x.Stop(s => true));
                    SetState(_state);
                    return ack;
                case NetCommand.PreviewStart:
                case NetCommand.PreviewStop:
                    var wasIdle = _state == Idle;
                    _capturing = command == NetCommand.PreviewStart;
                    SetState(wasIdle ? Idle : _state);
                    return ack;

                case NetCommand.OpenMedia:
                    var open = Read<NetPacketOpenMedia>(body);
                    RequireIdle();
                    _openScene = Find(open.MediaLocation, open.RecordId, open.SceneId).Scene;
                    SetState(GeneralState.PlaybackMode);
                    return ack;
                case NetCommand.CloseMedia:
                    _machines.ForEach(x => x.Stop(s => s.End != ulong.MaxValue));
                    _openScene = null;
                    if (_state == GeneralState.PlaybackMode)
                        SetState(Idle);
                    return ack;
                case NetCommand.PlaybackGetData:
                    foreach (var play in Read<NetPacketPlaybackGetData>(body).Devices)
                        Play(play);
                    return ack;

                case NetCommand.SetDebugParameters:
                    Log(0, "Log level " + Read<NetPacketSetDebugParameters>(body).LogLevel);
                    return ack;
                case NetCommand.SetRecordingParameters:
                    var recordingParameters = Read<NetPacketSetRecordingParameters>(body);
                    Log(0, $"Recording parameters: {recordingParameters.AcqMode}, {recordingParameters.RecMode}, {recordingParameters.Format.Container}");
                    return ack;
                case NetCommand.RecordingStart:
                    StartRecording(Read<NetPacketRecordingStart>(body));
                    return ack;
                case NetCommand.RecordingStop:
                    if (_recording == null)
                        throw new InvalidOperationException("No recording is running");
                    StopRecording(DateTime.UtcNow - _recording.Time);
                    return ack;
                case NetCommand.TriggerRecording:
                    if (_recording == null)
                        throw new InvalidOperationException("No recording is running");
                    Log(0, "Trigger at " + (DateTime.UtcNow - _recording.Time));
                    return ack;
                case NetCommand.CalibrateMotionDetection:
                    RequireIdle();
                    SetState(GeneralState.Calibrating);
                    Later(200, () => SetState(Idle));
                    return ack;

                case NetCommand.MoveStart:
                    var move = Read<NetPacketMoveStart>(body);
                    var moved = Find(move.MediaLocation, move.RecordId, move.SceneId);
                    if (move.MediaLocation != MediaLocation.Embedded || string.IsNullOrEmpty(_generalPath))
                        throw new InvalidOperationException("Only scenes on recording storage move, and only while there is a general storage");
                    RunOperation(GeneralState.Operational, () =>
                    {
                        var copy = Read<MediaListSceneItem>(Json(moved.Scene));
                        var target = _media.FirstOrDefault(x => x.MediaLocation == MediaLocation.General && x.Id == moved.Recording.Id);
                        if (target == null)
                            _media.Add(target = new MediaListItem
                            {
                                MediaLocation = MediaLocation.General, Id = moved.Recording.Id, VolumeId = moved.Recording.VolumeId,
                                VolumeName = moved.Recording.VolumeName, Name = moved.Recording.Name, Time = moved.Recording.Time, Scenes = new MediaListSceneItem[0]
                            });
                        target.Scenes = target.Scenes.Where(x => x.Id != copy.Id).Concat(new[] { copy }).ToArray();
                    });
                    return ack;
                case NetCommand.ExportStart:
                    var export = Read<NetPacketExportStart>(body);
                    var exported = Find(export.MediaLocation, export.RecordId, export.SceneId).Scene;
                    RunOperation(GeneralState.Export, () => Export(exported, export));
                    return ack;
                case NetCommand.ProcessingStart:
                    var processing = Read<NetPacketProcessingStart>(body);
                    var processed = Find(processing.MediaLocation, processing.RecordId, processing.SceneId).Scene;
                    RunOperation(GeneralState.Processing, () => Log(0, $"Processed {processed.Name} into {processing.Path} (flags {processing.Flags})"));
                    return ack;
                case NetCommand.BackupStop:
                    StopOperation(GeneralState.Operational);
                    return ack;
                case NetCommand.ExportStop:
                    StopOperation(GeneralState.Export);
                    return ack;
                case NetCommand.ProcessingStop:
                    StopOperation(GeneralState.Processing);
                    return ack;

                case NetCommand.GetConfigList:
                    return Answer(NetCommand.ResponseSystemConfig, _config);
                case NetCommand.PushConfig:
                    foreach (var node in Read<NetPacketPushConfig>(body).Nodes)
                        Configure(node);
                    SetState(_state);
                    return ack;
                case NetCommand.Quit:
                    Later(100, () => Quit?.Invoke(this, EventArgs.Empty));
                    return ack;
                case NetCommand.LogGet:
                    return Answer(NetCommand.ResponseLogs, _logs.Select(x => new MachineLog { Id = x.Key, Log = Encoding.UTF8.GetBytes(x.Value.ToString()) }).ToArray());

                case NetCommand.Rename:
                    var rename = Read<NetPacketRename>(body);
                    if (rename.RecordGuid == Guid.Empty)
                        Volume(rename.MediaLocation, rename.VolumeGuid).ForEach(x => x.VolumeName = rename.NewName);
                    else if (rename.SceneGuid == Guid.Empty)
                        Find(rename.MediaLocation, rename.RecordGuid, Guid.Empty).Recording.Name = rename.NewName;
                    else
                        Find(rename.MediaLocation, rename.RecordGuid, rename.SceneGuid).Scene.Name = rename.NewName;
                    return ack;
                case NetCommand.SetNotes:
                    var notes = Read<NetPacketSetNotes>(body);
                    Find(notes.MediaLocation, notes.RecordGuid, notes.SceneGuid).Scene.Notes = notes.Notes;
                    return ack;
                case NetCommand.MediaDelete:
                    var deleted = Read<NetPacketMediaDelete>(body);
                    var found = Find(deleted.Location, deleted.RecordGuid, deleted.SceneGuid);
                    if (found.Scene == _openScene && found.Scene != null)
                        throw new InvalidOperationException("The scene is open for playback");
                    if (found.Scene == null)
                        _media.Remove(found.Recording);
                    else
                        Remove(found.Recording, found.Scene);
                    SetState(_state);
                    return ack;
                case NetCommand.MediaExtInfo:
                    var ext = Read<NetPacketMediaExtInfo>(body);
                    var recorded = Find(ext.Location, ext.RecordGuid, ext.SceneGuid);
                    return Answer(NetCommand.ResponseMediaExtInfo, _frames[recorded.Scene.Id].Select(x =>
                    {
                        var device = _devices.First(d => d.Id.Id == x.Key);
                        return new NetDeviceRecordingInfo
                        {
                            Id = device.Id, Position = device.Position, Info = new RecordedDeviceInfo
                            {
                                Name = device.Name, FramesCount = x.Value, LastTimeTs = x.Value * device.FramePeriod, TsResolution = Microseconds,
                                AbsoluteTimeDelta = (recorded.Scene.Time - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10, Compressed = true,
                                MediaPath = $"{ext.Location}/{recorded.Recording.Name}/{recorded.Scene.Name}/{device.Name}.mjpeg"
                            }
                        };
                    }).ToArray());
                case NetCommand.MediaEnum:
                    var enumerate = Read<NetPacketMediaEnum>(body);
                    if (enumerate.Location == MediaLocation.General && string.IsNullOrEmpty(_generalPath))
                        return ack;
                    return Answer(NetCommand.ResponseMedialist, new[]
                    {
                        new NetMediaList
                        {
                            StorageStatus = Storage(enumerate.Location),
                            Items = _media.Where(x => x.MediaLocation == enumerate.Location && (enumerate.RecordId == Guid.Empty || x.Id == enumerate.RecordId))
                                .Select(x => new MediaListItem
                                {
                                    MediaLocation = x.MediaLocation, Id = x.Id, VolumeId = x.VolumeId, VolumeName = x.VolumeName, Name = x.Name, Time = x.Time,
                                    Scenes = x.Scenes.Where(s => s != _recording && (enumerate.SceneId == Guid.Empty || s.Id == enumerate.SceneId)).ToArray()
                                }).ToArray()
                        }
                    });
                default:
                    throw new InvalidOperationException($"Unknown request {command}");
            }
        }

        private IEnumerable<Device> Cameras(int netDeviceType) =>
            netDeviceType == DefaultSerializationContext.CameraNetDeviceType ? _devices : Enumerable.Empty<Device>();

        private Device Camera(int netDeviceType, int id) =>
            Cameras(netDeviceType).FirstOrDefault(x => x.Id.Id == id) ?? throw new InvalidOperationException($"No device {id} of type {netDeviceType}");

        private NetPacketResponseDeviceParameters Values(Device device) =>
            new NetPacketResponseDeviceParameters { DeviceId = device.Id, Parameters = new Dictionary<int, object>(device.Values) };

        private DeviceParametersDefinitionWithValues Definition(Device device) =>
            new DeviceParametersDefinitionWithValues { DeviceId = device.Id, Definition = CameraDefinition, DefaultValues = new Dictionary<int, object>(device.Values) };

        private Dictionary<int, Dictionary<int, object>> StoredSet(int netDeviceType, string name) =>
            _storedSets.TryGetValue((netDeviceType, name), out var set) ? set : throw new InvalidOperationException($"No stored parameter set '{name}'");

        private static (int Id, object Value) Setting(object setting) => setting is DeviceSettingsIntValue i
            ? (i.Id, (object)i.Value)
            : (((DeviceSettingsDoubleValue)setting).Id, ((DeviceSettingsDoubleValue)setting).Value);

        private void SetParameter(Device device, object setting)
        {
            var (id, value) = Setting(setting);
            var definition = CameraDefinition.Find(id) ?? throw new InvalidOperationException($"{device.Name} has no parameter {id}");
            if (definition.IsReadOnly || id == FrameRateId && Convert.ToDouble(value) <= 0)
                throw new InvalidOperationException($"{definition.Title} cannot be set to {value}");
            if (id == ResetId)
            {
                device.Values = DefaultValues();
                device.Pending.Clear();
            }
            else
                (definition.IsHardCore ? device.Pending : device.Values)[id] = value;
        }

        private static ulong Frames(Device device, TimeSpan time) => (ulong)(time.Ticks / 10) / device.FramePeriod;

        private void StartRecording(NetPacketRecordingStart start)
        {
            RequireIdle();
            if (!_powered)
                throw new InvalidOperationException("The cameras are powered off");
            var recording = _media.FirstOrDefault(x => x.MediaLocation == MediaLocation.Embedded && x.Id == start.RecordingId);
            if (recording == null)
                _media.Add(recording = new MediaListItem
                {
                    MediaLocation = MediaLocation.Embedded, Id = start.RecordingId, VolumeId = start.VolumeId, VolumeName = start.VolumeName,
                    Name = start.RecordingName, Time = DateTime.UtcNow, Scenes = new MediaListSceneItem[0]
                });
            _recording = new MediaListSceneItem { Id = start.SceneId, Name = start.SceneName, Time = DateTime.UtcNow };
            recording.Scenes = recording.Scenes.Concat(new[] { _recording }).ToArray();
            SetState(GeneralState.Recording);
        }

        /// <summary>
        /// The scene is complete, and listed, from the stop on. Every machine's final telemetry goes
        /// out before Stopping, so that the client compares the machines at one instant. Stopping
        /// comes a little later, and the final telemetry once more with it: the client reads the data
        /// links apart from the control link, and a periodic telemetry taken before the stop may
        /// still go out after the final one.
        /// </summary>
        private void StopRecording(TimeSpan time)
        {
            _captured = _frames[_recording.Id] = _devices.ToDictionary(x => x.Id.Id, x => Frames(x, time));
            _recording.Duration = time.Ticks / 10;
            _recording.MinFrames = _frames[_recording.Id].Values.Min();
            _recording.MaxFrames = _frames[_recording.Id].Values.Max();
            _recording = null;
            _machines.ForEach(x => x.SendTelemetry());
            Later(100, () =>
            {
                _machines.ForEach(x => x.SendTelemetry());
                SetState(GeneralState.Stopping);
                Later(200, () => SetState(Idle));
            });
        }

        /// <summary>
        /// Plays a recorded camera of the open scene from StartTime to EndTime (µs, 0 = its end),
        /// one frame every feed delay (upper 16 bits of Flags, in ms); or changes speed, or stops.
        /// </summary>
        private void Play(NetPacketPlaybackGetData.DeviceInfo play)
        {
            var device = Camera(play.DeviceType, (int)play.DeviceId);
            var periodMs = (int)(play.Flags >> 16);
            if ((play.Flags & Cancel) != 0)
                device.Machine.Stop(x => x.DeviceId == play.DeviceId);
            else if ((play.Flags & UpdateSpeed) != 0)
                device.Machine.ChangeSpeed(play.DeviceId, play.StepTime, periodMs);
            else
            {
                if (_openScene == null)
                    throw new InvalidOperationException("No media is open");
                var last = (_frames[_openScene.Id][device.Id.Id] - 1) * device.FramePeriod;
                device.Machine.Play(new Recorder.Stream
                {
                    DeviceId = play.DeviceId, StreamId = play.StreamId, Position = play.StartTime, FramePeriod = device.FramePeriod,
                    End = (play.Flags & SingleFrame) != 0 ? play.StartTime : play.EndTime == 0 ? last : Math.Min(play.EndTime, last),
                    Step = play.StepTime == 0 ? device.FramePeriod : play.StepTime, PeriodMs = periodMs == 0 ? (int)(device.FramePeriod / 1000) : periodMs
                });
            }
        }

        /// <summary>
        /// Writes each exported camera's frames between StartTime and EndTime (µs, 0 = the end)
        /// as one motion-JPEG file in DestPath, and logs the settings asked for.
        /// </summary>
        private void Export(MediaListSceneItem scene, NetPacketExportStart export)
        {
            var settings = export.Devices.Select(x => x.Settings).OfType<CameraExportSettings>().Select(x => $"{x.Container} {x.Compression} {x.Quality}");
            Log(0, $"Exporting {scene.Name}, {export.StartTime}-{export.EndTime} (flags {export.Flags}), into {export.DestPath} as {string.Join(", ", settings)}");
            Directory.CreateDirectory(export.DestPath);
            foreach (var id in export.Devices.SelectMany(x => x.DeviceIds))
            {
                var device = _devices.First(x => x.Id.Id == id);
                var last = Math.Min(_frames[scene.Id][id], export.EndTime == 0 ? ulong.MaxValue : export.EndTime / device.FramePeriod + 1);
                var first = export.StartTime / device.FramePeriod;
                using (var file = File.Create(Path.Combine(export.DestPath, $"{scene.Name} {device.Name}.mjpeg")))
                    for (var frame = first; frame < last; frame++)
                        file.Write(_jpeg, 0, _jpeg.Length);
            }
        }

        private List<MediaListItem> Volume(MediaLocation location, Guid volumeId)
        {
            var items = _media.Where(x => x.MediaLocation == location && x.VolumeId == volumeId).ToList();
            return items.Count > 0 ? items : throw new InvalidOperationException($"No volume {volumeId} on {location} storage");
        }

        private (MediaListItem Recording, MediaListSceneItem Scene) Find(MediaLocation location, Guid recordId, Guid sceneId)
        {
            var recording = _media.FirstOrDefault(x => x.MediaLocation == location && x.Id == recordId) ??
                            throw new InvalidOperationException($"No recording {recordId} on {location} storage");
            if (sceneId == Guid.Empty)
                return (recording, null);
            var scene = recording.Scenes.FirstOrDefault(x => x.Id == sceneId && x != _recording) ??
                        throw new InvalidOperationException($"No scene {sceneId} in recording '{recording.Name}'");
            return (recording, scene);
        }

        /// <summary>
        /// A recording without scenes goes too.
        /// </summary>
        private void Remove(MediaListItem recording, MediaListSceneItem scene)
        {
            recording.Scenes = recording.Scenes.Where(x => x != scene).ToArray();
            if (recording.Scenes.Length == 0)
                _media.Remove(recording);
        }

        /// <summary>
        /// Node 0 holds the system values; a machine node holds the machine's values, then for each
        /// capture board and camera (in order) a marker whose id and value are its definition id,
        /// followed by its values.
        /// </summary>
        private void Configure(DeviceSettings node)
        {
            var entities = node.Id == 0
                ? new[] { _config }
                : PreOrder(_config.Children.FirstOrDefault(x => x.MachineId.Id == node.Id) ?? throw new InvalidOperationException($"No machine {node.Id}")).ToArray();
            var at = 0;
            foreach (var (id, value) in node.Settings.Select(Setting))
            {
                if (value is long marker && marker == id && at + 1 < entities.Length && entities[at + 1].Definition.Id == id)
                    at++;
                else if (entities[at].Definition.ParametersDefinition.Find(id)?.IsReadOnly == false)
                    entities[at].Values[id] = value;
                else
                    throw new InvalidOperationException($"Parameter {id} of {entities[at].Definition.ParametersDefinition.Title} cannot be set");
            }
        }

        private static IEnumerable<NetEntityConfiguration> PreOrder(NetEntityConfiguration node) =>
            new[] { node }.Concat(node.Children.SelectMany(PreOrder));

        /// <summary>
        /// The binary layout GetDeviceInfoResponseParser reads; the map background is the cameras'
        /// JPEG image.
        /// </summary>
        private byte[] DeviceInfo()
        {
            var bytes = new MemoryStream();
            var writer = new BinaryWriter(bytes);
            writer.Write(_devices.Count);
            foreach (var device in _devices)
            {
                writer.Write(DefaultSerializationContext.CameraNetDeviceType);
                writer.Write(device.Id.Id);
                foreach (var text in new[] { device.Name, "Stand-in camera", "" })
                {
                    var field = new byte[64];
                    var utf8 = Encoding.UTF8.GetBytes(text);
                    Array.Copy(utf8, field, Math.Min(utf8.Length, 63));
                    writer.Write(field);
                }
                foreach (var v in new[] { device.Position.Location, device.Position.Direction })
                {
                    writer.Write((float)v.X);
                    writer.Write((float)v.Y);
                    writer.Write((float)v.Z);
                }
                writer.Write((float)device.Position.Rotation);
            }
            if (_devices.Count > 0)
            {
                foreach (var value in new[] { Jpeg.Width, Jpeg.Height })
                    writer.Write(value);
                writer.Write(1f);
                foreach (var value in new[] { 16, 16, 0, 0, Jpeg.Width, Jpeg.Height, _jpeg.Length })
                    writer.Write(value);
                writer.Write(_jpeg);
            }
            return bytes.ToArray();
        }
    }
}
