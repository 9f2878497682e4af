using Newtonsoft.Json;

namespace Prirorio.Services.RemoteControl.Requests
{
    /// <summary>
    /// The outcome of one camera parameter change.
    /// </summary>
    public class ChangeCameraParameterStatus
    {
        [JsonProperty("camera_name")]
        public string CameraName { get; set; }
        [JsonProperty("parameter_name")]
        public string ParameterName { get; set; }
        /// <summary>
        /// Null when the value was applied.
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
