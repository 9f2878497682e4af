/*
 * Asks for a tab change; RecordingController sends SwitchTabType.Recording before starting a
 * recording.
 */
using Prirorio.Model;
using Newtonsoft.Json;
using Unity;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class SwitchTabRequest : RmtRequestBase<RmtSimpleResponse<SwitchTabResult>>
    {
        public SwitchTabType TabType { get; set; }
    }
}
