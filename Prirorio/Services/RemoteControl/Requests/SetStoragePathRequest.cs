/*
 * Carries one path string; the reply has no typed data.
 */
using Swan.Formatters;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class SetStoragePathRequest : RmtRequestBase<RmtSimpleResponse<object>>
    {
        [JsonProperty("path")]
        public string Path { get; set; }
    }
}
