/*
 * Identifies a scene to delete by id, scene name, recording name and StorageType; like the export
 * and upload requests, it also implements IMediaRequest.
 */
using System;
using Prirorio.Model;
using Swan.Formatters;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class DeleteStorageSceneRequest : RmtRequestBase<RmtSimpleResponse<object>>, IMediaRequest
    {
        [JsonProperty("scene_id")]
        public Guid SceneId { get; set; }
        [JsonProperty("recording_name")]
        public string RecordingName { get; set; }
        [JsonProperty("scene_name")]
        public string SceneName { get; set; }
        [JsonProperty("location")]
        public StorageType Location { get; set; }
    }
}
