using Swan.Formatters;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class ChangeCameraParametersResult
    {
        [JsonProperty("results")]
        public ChangeCameraParameterStatus[] Results { get; set; }
    }
}
