// Stand-in for Prism.Events (Prism.Core), which no package registry here serves: only the members
// this program calls, written from those callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Prism.Events
{
    /// <summary>
    /// Imitates the Prism event aggregator: there is one event per type, and each holds the
    /// synchronization context that was current when the aggregator was built. Publish calls
    /// subscribers newest first, either inline or posted to that context, and holds instance
    /// subscribers weakly unless they are kept alive. Unlike Prism, ThreadOption has no
    /// BackgroundThread.
    /// </summary>
    public enum ThreadOption
    {
        /// <summary>The subscriber runs synchronously on the publisher's thread.</summary>
        PublisherThread,
        /// <summary>The subscriber is posted to the context captured when the aggregator was built.</summary>
        UIThread
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>One event instance per event type; each event gets the context current at construction.</summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var found))
                {
                    found = new TEventType { SynchronizationContext = _context };
                    _events.Add(typeof(TEventType), found);
                }
                return (TEventType)found;
            }
        }
    }

    public sealed class SubscriptionToken : IDisposable
    {
        private Action _unsubscribe;

        internal SubscriptionToken(Action unsubscribe) => _unsubscribe = unsubscribe;

        public void Dispose()
        {
            Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
        }
    }

    public abstract class EventBase
    {
        public SynchronizationContext SynchronizationContext { get; set; }
    }

    /// <summary>
    /// Unlike Prism's PubSubEvent, this one has no Unsubscribe, no Contains and no filtered
    /// Subscribe overloads; disposing the token is the only way to remove a subscription.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private sealed class Subscription
        {
            public ThreadOption Option;
            public Action<TPayload> Strong;
            public WeakReference Target;
            public MethodInfo Method;

            /// <summary>The action to call, or null once a weakly held subscriber has been collected.</summary>
            public Action<TPayload> GetAction()
            {
                if (Strong != null)
                    return Strong;
                var target = Target.Target;
                return target == null ? null : (Action<TPayload>)Delegate.CreateDelegate(typeof(Action<TPayload>), target, Method);
            }
        }

        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        public SubscriptionToken Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread, false);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption) => Subscribe(action, threadOption, false);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (threadOption == ThreadOption.UIThread && SynchronizationContext == null)
                throw new InvalidOperationException("The event aggregator was not built on the UI thread.");

            var subscription = new Subscription { Option = threadOption };
            if (keepSubscriberReferenceAlive || action.Target == null)
                subscription.Strong = action;
            else
            {
                subscription.Target = new WeakReference(action.Target);
                subscription.Method = action.Method;
            }

            lock (_subscriptions)
                _subscriptions.Add(subscription);
            return new SubscriptionToken(() =>
            {
                lock (_subscriptions)
                    _subscriptions.Remove(subscription);
            });
        }

        public void Publish(TPayload payload)
        {
            var calls = new List<KeyValuePair<ThreadOption, Action<TPayload>>>();
            lock (_subscriptions)
            {
                // The newest subscriber runs first; collected subscribers are dropped.
                for (var i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    var action = _subscriptions[i].GetAction();
                    if (action == null)
                        _subscriptions.RemoveAt(i);
                    else
                        calls.Add(new KeyValuePair<ThreadOption, Action<TPayload>>(_subscriptions[i].Option, action));
                }
            }

            foreach (var call in calls)
            {
                var action = call.Value;
                switch (call.Key)
                {
                    case ThreadOption.UIThread:
                        SynchronizationContext.Post(_ => action(payload), null);
                        break;
                    default:
                        action(payload);
                        break;
                }
            }
        }
    }
}
