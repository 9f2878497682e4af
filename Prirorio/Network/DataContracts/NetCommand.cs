namespace Prirorio.Network.DataContracts
{
    /// <summary>
    /// Codes of the manager control link (TCP 5555). Each frame is int32 Command, int32 Status
    /// (0 = ok), int32 BodySize, then the body: UTF-8 JSON written by SerializationUtils.ToJson,
    /// except ResponseDeviceInfo, whose binary layout GetDeviceInfoResponseParser reads. The client
    /// sends Identity first (no reply), then one request at a time, its code taken from the
    /// [NetCommand] of the packet class; every other request gets exactly one reply: Ack (no body)
    /// or the Response code noted at the request. A reply with Status != 0 carries a ClusterError.
    /// Notifications come at any time: Status (ClusterStatus), Metrics (MachineMetrics),
    /// OperationProgress (NetPacketOperationProgress), UpdateParameters (NetNotificationSettingUpdated),
    /// Error (ClusterError).
    /// </summary>
    public enum NetCommand
    {
        Identity = 1,
        ConfigRequest,              // ResponseConfig
        StatusRequest,              // ResponseStatus
        GetGeneralStoragePath,      // ResponseGeneralStoragePath
        SetGeneralStoragePath,
        GetDirectoryList,           // ResponseStringList
        DeviceParametersSet,        // ResponseDeviceParameters
        DeviceParametersGetList,    // ResponseDeviceParametersList
        ApplyDeferredSettings,      // ResponseDeviceParameters or Ack
        SaveSettings,
        LoadSettings,
        DeleteSettings,
        LoadSettingsList,           // ResponseStringList
        GetDeviceInfo,              // ResponseDeviceInfo
        SetDeviceInfo,
        StreamStart,
        StreamSetParameters,
        StreamStop,
        PlaybackGetData,
        OpenMedia,
        CloseMedia,
        SetCameraPowerState,
        PreviewStart,
        PreviewStop,
        SetDebugParameters,
        SetRecordingParameters,
        SetRecordingMode,
        RecordingStart,
        RecordingStop,
        TriggerRecording,
        CalibrateMotionDetection,
        MoveStart,
        BackupStop,
        ExportStart,
        ExportStop,
        ProcessingStart,
        ProcessingStop,
        GetConfigList,              // ResponseSystemConfig
        PushConfig,
        Quit,
        LogGet,                     // ResponseLogs
        Rename,
        SetNotes,
        MediaDelete,
        MediaExtInfo,               // ResponseMediaExtInfo
        MediaEnum,                  // ResponseMedialist

        Ack = 100,
        ResponseConfig,
        ResponseStatus,
        ResponseGeneralStoragePath,
        ResponseStringList,
        ResponseDeviceParameters,
        ResponseDeviceParametersList,
        ResponseDeviceInfo,
        ResponseMedialist,
        ResponseMediaExtInfo,
        ResponseSystemConfig,
        ResponseLogs,

        NotificationStatus = 200,
        NotificationMetrics,
        NotificationOperationProgress,
        NotificationUpdateParameters,
        NotificationError
    }
}
