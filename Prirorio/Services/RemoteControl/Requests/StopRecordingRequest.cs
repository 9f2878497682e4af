/*
 * Carries no fields; RecordingController.Stop sends it without checking state.
 */
using Prirorio.Model;
using Newtonsoft.Json;
using Unity;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class StopRecordingRequest : RmtRequestBase<RmtSimpleResponse<ChangeRecordingStateResult>>
    {

    }
}
