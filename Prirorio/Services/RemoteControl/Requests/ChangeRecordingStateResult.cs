/*
 * Outcomes a request to change the recording state can report; with StringEnumConverter and
 * EnumMember, Json.NET writes and reads these as snake_case strings such as
 * "state_change_pending".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Prirorio.Services.RemoteControl.Requests
{
    /// <summary>
    /// StringEnumConverter takes the EnumMember Value, so Recoding travels as "recording".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ChangeRecordingStateResult
    {
        [EnumMember(Value = "ok")]
        Ok,
        [EnumMember(Value = "recording")]
        Recoding,
        [EnumMember(Value = "not_recording")]
        NotRecording,
        [EnumMember(Value = "state_change_pending")]
        StateChangePending,
        [EnumMember(Value = "recording_name_not_set")]
        RecordingNameNotSet,
        [EnumMember(Value = "scene_name_not_set")]
        SceneNameNotSet,
        [EnumMember(Value = "error")]
        Error,
    }
}
