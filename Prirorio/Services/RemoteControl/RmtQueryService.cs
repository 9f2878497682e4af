/*
 * Sends a request by publishing it on its type's event, then waits for the handler registered
 * through RmtRequestSubscriber to complete the source stored on it. When a timeout is set, faults
 * and timeouts come back as responses with an Error instead of as exceptions.
 */
using System.Threading.Tasks;
using Prirorio.Services.RemoteControl.Requests;
using Unity;

namespace Prirorio.Services.RemoteControl
{
    class RmtQueryService
    {
        private readonly RmtEventAggregator _eventAggregator;

        public RmtQueryService(RmtEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        public async Task<TResponse> Query<TRequest, TResponse>(TRequest request, int timeout)
            where TRequest : RmtRequestBase<TResponse>, new()
            where TResponse : RmtResponseBase, new()
        {
            var completionSource = new TaskCompletionSource<TResponse>();
            // Must be set before publishing, because the handler completes this source.
            request.Completion = completionSource;

            // If no handler is subscribed for TRequest, nothing answers, and only a positive
            // timeout ends the wait.
            _eventAggregator.EventForRequest<TRequest>().Publish(request);

            if (timeout > 0)
            {
                // Races the handler against the delay; with 2000, for example, the handler must
                // finish within two seconds or the caller gets a Timeout error.
                var timeoutTask = Task.Delay(timeout);
                if (await Task.WhenAny(timeoutTask, completionSource.Task) == completionSource.Task)
                {
                    if (completionSource.Task.IsFaulted)
                    {
                        if (completionSource.Task.Exception != null)
                        {
                            // GetBaseException unwraps the AggregateException, so Details shows
                            // the handler's own exception text.
                            return new TResponse
                            {
                                Error = new RmtErrorInfo()
                                {
                                    Message = $"Internal error",
                                    Details = completionSource.Task.Exception.GetBaseException().ToString()
                                }
                            };
                        }
                        else
                        {
                            return new TResponse
                            {
                                Error = new RmtErrorInfo()
                                {
                                    Message = $"Internal error"
                                }
                            };
                        }
                    }
                    else
                    {
                        return await completionSource.Task;
                    }
                }
                else
                {
                    // The handler keeps running; its later result lands on a source nobody awaits
                    // and is dropped.
                    return new TResponse
                    {
                        Error = new RmtErrorInfo()
                        {
                            Message = "Timeout",
                        }
                    };
                }
            }
            else
            {
                // A zero or negative timeout waits with no limit, and a faulted task rethrows here
                // instead of becoming an error response.
                return await completionSource.Task;
            }
        }
    }
}
