/*
 * RecordingController.SetRecordingName reads this straight from the request body and forwards it
 * as is, with the recording and scene names.
 */
using Prirorio.Model;
using Swan.Formatters;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class SetRecordingNameRequest : RmtRequestBase<RmtSimpleResponse<ChangeRecordingStateResult>>
    {
        [JsonProperty("recording_name")]
        public string RecordingName { get; set; }

        [JsonProperty("scene_name")]
        public string SceneName { get; set; }
    }
}
