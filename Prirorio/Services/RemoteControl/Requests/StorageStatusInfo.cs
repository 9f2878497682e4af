/*
 * Reports free space for the recording and general storage as floats, under the *_available names.
 */
using Newtonsoft.Json;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class StorageStatusInfo
    {
        [JsonProperty("recording_storage_available")]
        public float RecordingStorageFreeSpace { get; set; }

        [JsonProperty("general_storage_available")]
        public float GeneralStorageBytesFreeSpace { get; set; }
    }
}
