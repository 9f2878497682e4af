/*
 * Asynchronous request surface of one cluster connection, which IClusterCommunicator.Communicate
 * returns and whose holder disposes it. It covers configuration and status, device parameters and
 * named stored settings, device info, preview, media browsing and editing, playback, device power,
 * frame capture, recording, move and backup, export, processing, and software-cluster
 * administration. Calls that change parameters take an IDeviceParameterDefinitionResolver and
 * return a DeviceParametersInfo array.
 */
namespace Prirorio.Services {
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Model;

public interface ICommunicationSession : IDisposable {
    Task<ClusterConfiguration> GetConfiguration();
    Task<ClusterStatus> QueryStatus();
    Task<string> GetGeneralStoragePath();
    /// <summary>
    /// Takes the resolver that maps a DeviceId to its parameter definition, as ExecuteAction, the
    /// type-only LoadDeviceSettings and ApplyDefferedParameters also do.
    /// </summary>
    Task<DeviceParametersInfo[]> ChangeDeviceParameters(DeviceParametersGroup[] groups, IDeviceParameterDefinitionResolver definitionResolver);
    Task<DeviceParametersInfo[]> ExecuteAction(ICaptureDevice captureDevice, int actionId, object value, IDeviceParameterDefinitionResolver definitionResolver);

    /// <summary>
    /// Overload of the name-taking LoadDeviceSettings further down: this one takes only a device
    /// type and returns parameter infos, while the other returns no value.
    /// </summary>
    Task<DeviceParametersInfo[]> LoadDeviceSettings(Type deviceType, IDeviceParameterDefinitionResolver resolver);
    Task<DeviceParametersInfo[]> ApplyDefferedParameters(Type deviceType, IDeviceParameterDefinitionResolver definitionResolver);
    /// <summary>
    /// Named settings are kept per device type: Save, Load and Delete each take a type and a name,
    /// and ListStoredSettings takes only the type.
    /// </summary>
    Task SaveDeviceSettings(Type deviceType, string name);
    Task LoadDeviceSettings(Type deviceType, string name);
    Task DeleteDeviceSettings(Type deviceType, string name);
    Task<string[]> ListStoredSettings(Type deviceType);

    Task<DeviceInfoPack> GetDeviceInfo();
    Task SetDeviceInfo(DeviceInfoPack pack);

    Task<ulong> StartPreview(ICaptureDevice device, ulong streamId, uint caps, object streamParameters);
    Task SetStreamParameters(ICaptureDevice device, object streamParameters);
    Task StopPreview(ICaptureDevice device);
    Task DeleteMedia(MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId);
    /// <summary>
    /// recordId and sceneId default to null, so a call may give only the location.
    /// </summary>
    Task<MediaList> EnumerateMedia(MediaLocation location, Guid? recordId = null, Guid? sceneId = null);
    Task UpdateNotes(Scene scene, string notes);
    /// <summary>
    /// Records are addressed by location, volume id and record id, and scenes add a scene id, in
    /// the same way as DeleteMedia.
    /// </summary>
    Task RenameRecord(MediaLocation location, Guid volumeId, Guid recordId, string newName);
    Task RenameScene(MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId, string newName);

    Task<DeviceRecordingMetadata[]> GetMediaExtInfo(MediaLocation location, Guid volumeId, Guid recordId, Guid sceneId);
    Task SetLtsStoragePath(string path);
    Task<string[]> GetDirectoryList(string path);

    Task OpenMedia(Scene scene);
    Task CloseMedia();
    /// <summary>
    /// Playback calls name a device and a stream id, and ChangeSpeed passes a new stepTime and
    /// frameDelay for that stream.
    /// </summary>
    Task Play(DeviceId deviceId, ulong streamId, ulong startingFrame, ulong endingFrame, ulong stepTime, int frameDelay, PlaybackFlags playbackFlags, object streamParameters);
    Task ChangeSpeed(DeviceId deviceId, ulong streamingId, ulong stepTime, int frameDelay);
    Task StopPlayback(DeviceId deviceId, ulong streamId);

    Task PowerOnDevices();
    Task PowerOffDevices();

    Task StartCapturingFrames();
    Task StopCapturingFrames();

    Task SetRecordingParameters(AcquisitionMode acqMode, Compression compression, MediaContainerFormat container, RecordingMode recordingMode, float totalTime, float postRollTime, bool motionDetection, float motionSensitivity, uint photoBurstFrameCount);
    Task StartRecording(string volumeName, string recordName, string sceneName, Guid volumeId, Guid recordId, Guid sceneId);
    Task StopRecording();
    Task TriggerRecording();
    Task CalibrateMotionDetection();

    Task StartMove(Scene scene);
    Task StopBackup();

    Task StartExport(Scene scene, string destPath, IDeviceMetadata[] captureDevices, ulong start, ulong end, uint flags, Dictionary<Type, object> exportSettings);
    Task StopExport();

    Task StartProcessing(Scene scene, string destPath, ulong start, ulong end, int flags, object settings);
    Task StopProcessing();

    // Software cluster only
    Task<SystemConfiguration> GetConfig();
    Task UploadConfig(SystemConfiguration configuration);
    Task Quit();
    Task<MachineLog[]> GetLogs();
}
}
