/*
 * Identifies a recording to delete by id and name and gives the StorageType it lives in, which
 * StorageTypeHelper can map to a MediaLocation.
 */
using System;
using Prirorio.Model;
using Swan.Formatters;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class DeleteStorageRecordingRequest : RmtRequestBase<RmtSimpleResponse<object>>
    {
        [JsonProperty("recording_id")]
        public Guid RecordingId { get; set; }
        [JsonProperty("recording_name")]
        public string RecordingName { get; set; }
        [JsonProperty("location")]
        public StorageType Location { get; set; }
    }
}
