/*
 * Wraps one Prism EventAggregator, which hands out one event per payload type, so a request's
 * publisher and its subscriber meet through the request type alone.
 */
using Prism.Events;

namespace Prirorio.Services.RemoteControl
{
    public class RmtEventAggregator
    {
        private readonly EventAggregator _eventAggregator = new EventAggregator();

        public PubSubEvent<TRequest> EventForRequest<TRequest>()
        {
            return _eventAggregator.GetEvent<PubSubEvent<TRequest>>();
        }

        public void NotifyStatusChanged()
        {
            // The payload 0 carries nothing; only the signal matters.
            GetStatusNotificationEvent().Publish(0);
        }

        public PubSubEvent<int> GetStatusNotificationEvent()
        {
            return _eventAggregator.GetEvent<PubSubEvent<int>>();
        }
    }
}
