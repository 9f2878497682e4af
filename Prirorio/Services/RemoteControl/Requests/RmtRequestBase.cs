/*
 * Ties each request type to its response type and carries the completion that RmtQueryService sets
 * before publishing.
 */
using System.Threading.Tasks;

namespace Prirorio.Services.RemoteControl.Requests
{
    public class RmtRequestBase<TResponse> where TResponse : RmtResponseBase
    {
        public TaskCompletionSource<TResponse> Completion;
    }
}
