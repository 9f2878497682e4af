/*
 * Shapes the storage listing as a tree of recordings, each with its scenes, and each scene with
 * one DeviceRecordingInfo per camera. The attributes give the snake_case names it is serialized
 * under.
 */
using System;
using System.Collections.Generic;
using Prirorio.Model;
using Newtonsoft.Json;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class StorageListInfo
    {
        /// <summary>
        /// Name is serialized as camera; FramesCount, Start and End are kept per camera within a
        /// scene.
        /// </summary>
        public class DeviceRecordingInfo
        {
            [JsonProperty("camera")]
            public string Name { get; set; }
            [JsonProperty("frames_count")]
            public long FramesCount { get; set; }
            [JsonProperty("start")]
            public long Start { get; set; }
            [JsonProperty("end")]
            public long End { get; set; }
        }

        public class SceneInfo
        {
            [JsonProperty("id")]
            public Guid Id { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("notes")]
            public string Notes { get; set; }
            [JsonProperty("duration")]
            public ulong Duration { get; set; }
            /// <summary>
            /// Time is serialized under date, here and in RecordingInfo.
            /// </summary>
            [JsonProperty("date")]
            public DateTime Time { get; set; }
            [JsonProperty("min_frames_count")]
            public ulong MinFramesCount { get; set; }
            [JsonProperty("max_frames_count")]
            public ulong MaxFramesCount { get; set; }
            [JsonProperty("device_metadata")]
            public List<DeviceRecordingInfo> DeviceMetadata { get; set; }
            /// <summary>
            /// Error is a plain string on each scene, separate from the response-level
            /// RmtErrorInfo.
            /// </summary>
            [JsonProperty("error")]
            public string Error { get; set; }
        }

        public class RecordingInfo
        {
            /// <summary>
            /// RecordingId is serialized as id, matching the id key of SceneInfo.
            /// </summary>
            [JsonProperty("id")]
            public Guid RecordingId { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("date")]
            public DateTime Time { get; set; }
            [JsonProperty("scenes")]
            public List<SceneInfo> Scenes { get; set; }
        }

        [JsonProperty("recordings")] public List<RecordingInfo> Recordings { get; set; }
    }
}
