/*
 * Holds the ChangeCameraParameterStatus entries returned for a parameter change, under results.
 */
using Newtonsoft.Json;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class ChangeCameraParametersResult
    {
        [JsonProperty("results")]
        public ChangeCameraParameterStatus[] Results { get; set; }
    }
}
