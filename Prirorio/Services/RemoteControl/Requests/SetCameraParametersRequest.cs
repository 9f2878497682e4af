/*
 * Carries a batch of camera parameter changes, answered with a ChangeCameraParametersResult.
 */
using Swan.Formatters;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class SetCameraParametersRequest : RmtRequestBase<RmtSimpleResponse<ChangeCameraParametersResult>>
    {
        [JsonProperty("parameters")]
        public CameraParameterData[] Parameters { get; set; }
    }
}
