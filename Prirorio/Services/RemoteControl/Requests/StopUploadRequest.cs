/*
 * Carries no fields, so it names no particular upload.
 */
using Prirorio.Model;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class StopUploadRequest : RmtRequestBase<RmtSimpleResponse<object>>
    {
    }
}
