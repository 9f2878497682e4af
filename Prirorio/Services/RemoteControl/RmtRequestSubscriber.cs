/*
 * Registers the handlers that answer queries published by RmtQueryService, one per request type,
 * and keeps the subscription tokens until Dispose. The first RegisterRequest does the wiring. The
 * other two adapt handlers that return plain data and report errors through an
 * IRmtRequestReporter, and the last of them also ignores the request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prirorio.Services.RemoteControl.Requests;
using Prism.Events;

namespace Prirorio.Services.RemoteControl
{
    public class RmtRequestSubscriber : IDisposable
    {
        /// <summary>
        /// Keeps only the last Report call, so a second report overwrites the first.
        /// </summary>
        class SimpleReporter : IRmtRequestReporter
        {
            public string Message;
            public string Details;

            public void Report(string message, string details)
            {
                Message = message;
                Details = details;
            }
        }


        private readonly RmtEventAggregator _eventAggregator;
        private readonly List<SubscriptionToken> _subscriptions = new List<SubscriptionToken>();

        public RmtRequestSubscriber(RmtEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        public void Dispose()
        {
            // Disposing each token unsubscribes its handler.
            foreach (var subscription in _subscriptions)
            {
                subscription.Dispose();
            }
        }

        public void NotifyStatusChanged()
        {
            _eventAggregator.NotifyStatusChanged();
        }

        public void RegisterRequest<TRequest, TResponse>(Func<TRequest, Task<TResponse>> implCallback) where TRequest : RmtRequestBase<TResponse>, new() where TResponse : RmtResponseBase 
        {
            // This async lambda is stored as an Action, so every exception must be caught inside
            // it and passed to Completion; TrySet does nothing to a source that is already
            // complete.
            Action<TRequest> outerCallback = async (request) =>
            {
                try
                {
                    var requestResponse = await implCallback(request);
                    request.Completion.TrySetResult(requestResponse);
                }
                catch (Exception ex)
                {
                    request.Completion.TrySetException(ex);
                }
            };


            // Handlers run on the UI thread, and the true flag makes Prism hold a strong
            // reference, so the lambda is not collected.
            _subscriptions.Add(_eventAggregator.EventForRequest<TRequest>().Subscribe(outerCallback, ThreadOption.UIThread, true));
        }

        public void RegisterRequest<TRequest, TResponse>(Func<TRequest, IRmtRequestReporter, Task<TResponse>> implCallback)
            where TRequest : RmtRequestBase<RmtSimpleResponse<TResponse>>, new()
        {
            RegisterRequest<TRequest, RmtSimpleResponse<TResponse>>(async (TRequest request) =>
            {
                var reporter = new SimpleReporter();
                var data = await implCallback(request, reporter);
                // Error stays null when IsEmpty holds for the reported values, as when Report was
                // never called; for example, Report("Disk full", null) yields that error beside
                // the returned data.
                return new RmtSimpleResponse<TResponse>()
                {
                    Error = new RmtErrorInfo() {Details = reporter.Details, Message = reporter.Message}.IsEmpty() ? null : new RmtErrorInfo() { Details = reporter.Details, Message = reporter.Message },
                    Data = data
                };
            });
        }

        public void RegisterRequest<TRequest, TResponse>(Func<IRmtRequestReporter, Task<TResponse>> implCallback)
            where TRequest : RmtRequestBase<RmtSimpleResponse<TResponse>>, new()
        {
            // The request is dropped, and only the reporter is passed on.
            RegisterRequest<TRequest, TResponse>((TRequest request, IRmtRequestReporter reporter) => implCallback(reporter));
        }
    }
}
