/*
 * Keeps two prioritized lists of asynchronous callbacks that receive a communication session, one
 * for cluster initialization and one for configuration, and runs a list on request. Each entry
 * holds its target weakly, so dead subscribers are pruned when the list next runs, and calls are
 * posted to the synchronization context captured at subscription. Callbacks run one after another
 * in ascending priority, each awaited before the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Prirorio.Services.Application
{
    class ClusterEventsService : IClusterEventsService
    {
        /// <summary>
        /// Keeps only a weak reference to the callback target, so a subscription does not keep its
        /// subscriber alive. A lambda's closure has no other owner, so it is held strongly, and a
        /// static method needs no target. Calls are marshalled back to the synchronization context
        /// that was current when the subscription was made.
        /// </summary>
        class Subscription
        {
            private readonly WeakReference _target;
            private readonly object _closure;
            private readonly MethodInfo _method;
            private readonly SynchronizationContext _synchronizationContext;

            /// <summary>
            /// A closure kept in _closure also keeps the weak reference alive, so lambda
            /// subscriptions stay in the list.
            /// </summary>
            public bool IsAlive => _method.IsStatic || _target.IsAlive;

            public int Priority { get; }

            public Subscription(object target, MethodInfo method, int priority)
            {
                // Captured at construction, so it is the context of the subscribing thread; null
                // on a thread without one, which makes Invoke call directly.
                _synchronizationContext = SynchronizationContext.Current;
                Priority = priority;
                _target = new WeakReference(target);
                _closure = target?.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false) == true ? target : null;
                _method = method;
            }

            public Task Invoke(ICommunicationSession clusterConnection)
            {
                var target = _closure ?? _target.Target;
                if (target == null && !_method.IsStatic)
                {
                    return Task.FromResult<object>(null);
                }
                if (_synchronizationContext == null)
                {
                    // Runs on the calling thread; the method must return a Task, and an exception
                    // thrown before it returns surfaces from reflection wrapped in a
                    // TargetInvocationException.
                    return (Task)_method.Invoke(target, new object[] { clusterConnection });
                }
                return InvokeInContext(target, clusterConnection);
            }

            /// <summary>
            /// Post only queues the work, so the returned task is completed from inside the posted
            /// callback when the subscriber's task ends, carrying its exception if it fails.
            /// </summary>
            private Task InvokeInContext(object target, ICommunicationSession session)
            {
                var completion = new TaskCompletionSource<object>();
                _synchronizationContext.Post(async _ =>{
                    try
                    {
                        await (Task)_method.Invoke(target, new object[] { session });
                        completion.SetResult(null);
                    }
                    catch (Exception ex)
                    {
                        completion.SetException(ex);
                    }
                }, null);
                return completion.Task;
            }
        }

        /// <summary>
        /// Each list is also its own lock object.
        /// </summary>
        private readonly List<Subscription> _initializationSubscriptions = new List<Subscription>();
        private readonly List<Subscription> _configurationSubscriptions = new List<Subscription>();

        public void SubscribeForClusterInitialization(Func<ICommunicationSession, Task> callback, int priority)
        {
            lock (_initializationSubscriptions)
            {
                // Storing the delegate's Target and Method instead of the delegate keeps the list
                // from holding the subscriber strongly.
                _initializationSubscriptions.Add(new Subscription(callback.Target, callback.Method, priority));
            }
        }

        public void SubscribeForClusterConfiguration(Func<ICommunicationSession, Task> callback, int priority)
        {
            lock (_configurationSubscriptions)
            {
                _configurationSubscriptions.Add(new Subscription(callback.Target, callback.Method, priority));
            }
        }

        public Task InvokeConfigurationSubsriptions(ICommunicationSession session)
        {
            return InvokeSubscribtions(_configurationSubscriptions, session);
        }

        public Task InvokeInitializationSubsriptions(ICommunicationSession session)
        {
            return InvokeSubscribtions(_initializationSubscriptions, session);
        }

        private async Task InvokeSubscribtions(List<Subscription> subscriptionList, ICommunicationSession session)
        {
            var invokationList = new List<Subscription>();
            lock (subscriptionList)
            {
                // Walks backwards so RemoveAt does not shift entries not yet visited; the live
                // entries are copied so the callbacks run outside the lock.
                for (var i = subscriptionList.Count - 1; i >= 0; i--)
                {
                    if (subscriptionList[i].IsAlive)
                    {
                        invokationList.Add(subscriptionList[i]);
                    }
                    else
                    {
                        subscriptionList.RemoveAt(i);
                    }
                }
            }

            // OrderBy is stable and the copy was built in reverse, so equal priorities run newest
            // first. With A(1), B(0), C(1) registered in that order, the copy is C, B, A and the
            // run order is B, C, A.
            foreach (var subscription in invokationList.OrderBy(x => x.Priority))
            {
                // Awaited one at a time; a failing callback stops the rest and its exception
                // reaches the caller.
                await subscription.Invoke(session);
            }
        }
    }
}
