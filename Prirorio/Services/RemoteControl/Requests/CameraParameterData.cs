/*
 * Names one camera parameter and the value to give it, both as strings; the attributes set the
 * snake_case names read from JSON.
 */
using Swan.Formatters;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class CameraParameterData
    {
        [JsonProperty("camera_name")]
        public string CameraName { get; set; }
        [JsonProperty("parameter_name")]
        public string ParameterName { get; set; }
        [JsonProperty("parameter_value")]
        public string ParameterValue { get; set; }
    }
}
