/*
 * Carries no fields, so it names no particular export job.
 */
using Prirorio.Model;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class StopExportRequest : RmtRequestBase<RmtSimpleResponse<object>>
    {
    }
}
